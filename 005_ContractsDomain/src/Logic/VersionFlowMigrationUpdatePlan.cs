/*
 * Describes one planned version update: its number, name, completion state and phase, its tasks
 * and phases, and how its baseline commit is chosen.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public sealed class VersionFlowMigrationUpdatePlan
{
    public int Number { get; set; }
    public string Name { get; set; } = string.Empty;
    public VersionCompletionState CompletionState { get; set; }
    public VersionCurrentPhase Phase { get; set; }
    /// <summary>
    /// Tasks and Phases are separate lists, and this class does not keep the task lists inside
    /// Phases consistent with Tasks.
    /// </summary>
    public List<VersionFlowMigrationTaskPlan> Tasks { get; } = new();
    public List<VersionFlowMigrationPhasePlan> Phases { get; } = new();
    /// <summary>
    /// Null when no baseline commit is recorded.
    /// </summary>
    public string? BaselineCommitSha { get; set; }
    public bool PinsBaselineBranch { get; set; }
    public bool BaselineUsesMainCommitInstead { get; set; }
    public int PendingWorkflowChangeCount { get; set; }
}
