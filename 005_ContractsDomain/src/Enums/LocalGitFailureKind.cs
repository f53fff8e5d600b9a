namespace Contracts.Domain.Enums;

/// <summary>
/// Shares two member names with GitFailureKind but numbers them from zero, so casting between the
/// two enums mismatches.
/// </summary>
public enum LocalGitFailureKind
{
    FilesInUse,
    UntrackedBlocksOperation
}
