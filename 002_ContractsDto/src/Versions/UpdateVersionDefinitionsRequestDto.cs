/*
 * Request editing a version's definitions: Upsert holds items to add or replace, and RemoveKeys
 * names entries to delete.
 */
using Contracts.Dto.CoreContext;

namespace Contracts.Dto.Versions;

public class UpdateVersionDefinitionsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public List<SystemContextDefinitionItemUpsertDto> Upsert { get; set; } = new();
    public List<string> RemoveKeys { get; set; } = new();
}
