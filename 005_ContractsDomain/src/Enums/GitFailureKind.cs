namespace Contracts.Domain.Enums;

/// <summary>
/// Git failure categories; Conflicts is zero, so an unset value reads as Conflicts, not Unknown.
/// </summary>
public enum GitFailureKind
{
    Conflicts,
    FilesInUse,
    GiteaAccountAuthentication,
    RebaseInProgress,
    RemoteOrAuthentication,
    UntrackedBlocksOperation,
    Unknown
}
