/*
 * Request editing a version's user types, using the same Upsert and RemoveKeys shape as the
 * definitions request.
 */
using Contracts.Dto.CoreContext;

namespace Contracts.Dto.Versions;

public class UpdateVersionUserTypesRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public List<SystemContextDefinitionItemUpsertDto> Upsert { get; set; } = new();
    public List<string> RemoveKeys { get; set; } = new();
}
