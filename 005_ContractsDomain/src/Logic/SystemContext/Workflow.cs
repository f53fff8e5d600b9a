/*
 * Describes a workflow with its user stories and four typed task lists, plus its change tracking.
 * There are two sets of change fields: the members marked Obsolete, where use raises compiler
 * warnings, and PendingDiff with CompletedDiffHistory. The class does not copy values between the
 * two sets, so code that reads one set does not see writes made to the other.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class Workflow
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? Name { get; set; }
    public string? Description { get; set; }

    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public string? NewName { get; set; }
    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public string? NewDescription { get; set; }
    /// <summary>
    /// Unlike the neighbouring change fields, this one is not marked Obsolete, and it stays null
    /// until it is assigned.
    /// </summary>
    public List<UserStory>? NewUserStories { get; set; }
    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public PendingChangeStatus PendingChange { get; set; } = PendingChangeStatus.None;
    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public bool IsPlanned { get; set; } = false;
    /// <summary>
    /// Computed on every read from PendingChange, so it has no storage of its own and cannot get
    /// out of step with it.
    /// </summary>
    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public bool HasPendingChange => PendingChange != PendingChangeStatus.None;

    public string ImplementedDetails { get; set; } = string.Empty;


    public List<UserStory> UserStories { get; set; } = new List<UserStory>();
    public List<DevelopmentTask> DevelopmentTasks { get; set; } = new List<DevelopmentTask>();
    public List<BugFixTask> BugFixTasks { get; set; } = new List<BugFixTask>();
    public List<UiTask> UiTasks { get; set; } = new List<UiTask>();
    public List<RefactorTask> RefactorTasks { get; set; } = new List<RefactorTask>();

    [Obsolete("Legacy workflow diff fields. Use PendingDiff/CompletedDiffHistory instead.")]
    public List<Guid> CompletionTaskIds { get; set; } = new();

    /// <summary>
    /// Null means no change record is pending.
    /// </summary>
    public WorkflowDiffRecord? PendingDiff { get; set; }
    /// <summary>
    /// Starts empty rather than null, so records can be added without a null check.
    /// </summary>
    public List<WorkflowDiffRecord> CompletedDiffHistory { get; set; } = new();
}
