namespace App.Local.Utilities;

/// <summary>
/// How long a deployment is waited for: a workflow may sit in the queue for a build machine for up
/// to QueueBudget, and run for up to RunBudget once it has started. Each phase is timed from the
/// moment it was first observed.
/// </summary>
public sealed class DeploymentWaitBudget
{
    public static readonly TimeSpan QueueBudget = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan RunBudget = TimeSpan.FromMinutes(30);

    private DateTime _phaseStartUtc;

    public DeploymentWaitBudget(DateTime startUtc)
    {
        _phaseStartUtc = startUtc;
    }

    /// <summary>
    /// True while the last observed workflow status says no build machine has picked the run up.
    /// </summary>
    public bool IsQueued { get; private set; }

    /// <summary>
    /// Gitea reports a run waiting for a runner as "queued", "waiting", "pending" or "blocked";
    /// any other non-blank status counts as running. A blank status keeps the current phase.
    /// </summary>
    public void Observe(string? workflowStatus, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(workflowStatus))
        {
            return;
        }

        bool queued = workflowStatus.Trim().ToLowerInvariant() is "queued" or "waiting" or "pending" or "blocked";
        if (queued != IsQueued)
        {
            IsQueued = queued;
            _phaseStartUtc = nowUtc;
        }
    }

    public bool HasExpired(DateTime nowUtc) =>
        nowUtc - _phaseStartUtc > (IsQueued ? QueueBudget : RunBudget);
}
