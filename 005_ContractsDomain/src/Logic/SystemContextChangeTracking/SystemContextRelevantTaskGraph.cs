/*
 * Groups the workflows and tasks linked to one active task. The tasks are indexed by Guid, and
 * dependent tasks are listed with depth. These are records, so equality compares the list and
 * dictionary members by reference, not by their contents.
 */
namespace Contracts.Domain.Logic.SystemContextChangeTracking;

using SystemContext;

public record SystemContextRelevantTaskGraph(Guid ActiveTaskId)
{
    public List<LinkedWorkflowGraph> LinkedWorkflows { get; init; } = new();
    /// <summary>
    /// Keyed by task Guid, so a task can appear only once.
    /// </summary>
    public Dictionary<Guid, PlanningTaskBase> TasksById { get; init; } = new();
    public List<DependentTaskGraph> DependentsWithDepth { get; init; } = new();
}

public record LinkedWorkflowGraph(
    Guid WorkflowId,
    string? Name,
    string? ProposedName,
    List<Guid> TaskIds,
    List<Guid> CompletedTaskIds);
