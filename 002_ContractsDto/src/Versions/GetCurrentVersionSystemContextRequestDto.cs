/*
 * Request for a project version's system context, with a Scope string that defaults to empty.
 */
namespace Contracts.Dto.Versions;

public class GetCurrentVersionSystemContextRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public string Scope { get; set; } = string.Empty;
}
