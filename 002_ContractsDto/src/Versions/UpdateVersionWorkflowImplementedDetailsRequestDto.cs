/*
 * Request carrying implemented details for a workflow named by string; unlike the tool payload, it
 * includes project and version ids.
 */
namespace Contracts.Dto.Versions;

public class UpdateVersionWorkflowImplementedDetailsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public string WorkflowName { get; set; } = string.Empty;
    public string ImplementedDetails { get; set; } = string.Empty;
}
