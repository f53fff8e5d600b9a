/*
 * Request naming a workflow by its string name, not an id, inside a project version.
 */
namespace Contracts.Dto.Versions;

public class DeleteVersionWorkflowByNameRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public string WorkflowName { get; set; } = string.Empty;
}
