namespace Contracts.Domain.Enums;

/// <summary>
/// Conflict and GiteaConflict are other names for ConflictRequiresEngineerWork, so all three
/// compare equal.
/// </summary>
public enum LocalGitOperationResultKind
{
    Completed,
    HandledFailure,
    ConflictRequiresEngineerWork,
    Conflict = ConflictRequiresEngineerWork,
    GiteaConflict = ConflictRequiresEngineerWork
}
