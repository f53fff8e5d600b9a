/*
 * Request carrying a project version's new overview text, which defaults to empty.
 */
namespace Contracts.Dto.Versions;

public class UpdateVersionOverviewRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public string Overview { get; set; } = string.Empty;
}
