/*
 * Request naming a project and version; ThreadId is a string here, not a Guid.
 */
namespace Contracts.Dto.Versions;

public class FinishVersionTaskPlanningRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public string ThreadId { get; set; } = string.Empty;
}
