namespace Contracts.Domain.Enums;

/// <summary>
/// File change kinds; Added is zero, so an unset DiffType reads as Added.
/// </summary>
public enum DiffType
{
    Added,
    Deleted,
    Modified,
    Renamed,
    NoChanges
}
