namespace Contracts.Domain.Enums;

/// <summary>
/// Five design merge outcomes; Built is zero, so it is the default.
/// </summary>
public enum DesignMergeOutcome
{
    Built,
    Remaining,
    Conflict,
    Accepted,
    Merged
}
