namespace Contracts.Dto.Tasks;

/// <summary>Temporary planner duties that did not exist before GA.</summary>
public class PendingPlannerWorkDto
{
    /// <summary>A task alert is waiting for the user to answer in the hidden planner thread.</summary>
    public bool UnansweredHandoff { get; set; }

    /// <summary>Completion reports exist that the planner has not read.</summary>
    public int UnseenCompletionReports { get; set; }
}
