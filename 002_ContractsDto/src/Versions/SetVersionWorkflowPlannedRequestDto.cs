/*
 * Request setting a workflow's IsPlanned flag inside a project version.
 */
namespace Contracts.Dto.Versions;

public class SetVersionWorkflowPlannedRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid WorkflowId { get; set; }
    public bool IsPlanned { get; set; }
    /// <summary>
    /// Nullable with no default, so it can arrive as null rather than as an empty list.
    /// </summary>
    public List<Guid>? CompletionTaskIds { get; set; }
}
