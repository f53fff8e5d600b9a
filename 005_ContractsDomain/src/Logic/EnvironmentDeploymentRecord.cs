/*
 * Holds one deployment run for an environment: run and request ids, optional version, commit, a
 * status that starts as "Deploying", start and optional completion times, and a message.
 * DeploymentHold pairs a request with a hold expiry and a starting flag. DeploymentWaits fixes the
 * time budgets for these holds.
 */
namespace Contracts.Domain.Logic;

public class EnvironmentDeploymentRecord
{
    public string RunId { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string EnvironmentName { get; set; } = string.Empty;
    public Guid? VersionId { get; set; }
    public int? VersionNumber { get; set; }
    public string CommitSha { get; set; } = string.Empty;
    public string Status { get; set; } = "Deploying";
    public DateTime StartedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public string? Message { get; set; }
}

public sealed record DeploymentHold(string RequestId, int? VersionNumber, DateTime HeldUntilUtc, bool Starting);

public static class DeploymentWaits
{
    public static readonly TimeSpan QueueBudget = TimeSpan.FromMinutes(30);
    public static readonly TimeSpan RunBudget = TimeSpan.FromMinutes(30);
    /// <summary>
    /// 30 + 30 + 5 gives 65 minutes, a full queue budget plus a full run budget plus five minutes
    /// more.
    /// </summary>
    public static readonly TimeSpan UnresolvedRunHold = QueueBudget + RunBudget + TimeSpan.FromMinutes(5);
    public static readonly TimeSpan StartHold = TimeSpan.FromMinutes(10);
}
