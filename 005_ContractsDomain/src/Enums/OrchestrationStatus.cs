namespace Contracts.Domain.Enums;

/// <summary>
/// Status of orchestration tasks.
/// </summary>
public enum OrchestrationStatus
{
    /// <summary>
    /// NotStarted is zero, which makes it the default for new values.
    /// </summary>
    NotStarted,
    InProgress,
    AwaitingExternalInput,
    Complete,
    Error
}
