namespace Contracts.Domain.Enums;

/// <summary>
/// Local git conflict kinds; MergeConflicts is zero and so the default.
/// </summary>
public enum LocalGitConflictKind
{
    MergeConflicts,
    MarkerConflicts,
    EntryBlocked
}
