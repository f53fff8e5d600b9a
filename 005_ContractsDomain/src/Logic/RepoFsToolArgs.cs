/*
 * Shared argument bag for repository file operations, so every field is nullable and a caller sets
 * only the group one operation uses.
 */
namespace Contracts.Domain.Logic;

public class RepoFsToolArgs
{
    public string? FilePath { get; set; }
    public string? NewContent { get; set; }
    public string? Explanation { get; set; }

    // For move-file operations
    public string? SourceFilePath { get; set; }
    public string? TargetFilePath { get; set; }

    // For move-directory / delete-directory operations
    public string? DirectoryPath { get; set; }

    /// <summary>
    /// Nullable, so an unset confirmation stays distinct from an explicit false.
    /// </summary>
    public bool? ConfirmDelete { get; set; }

    // For move-directory operations
    public string? SourceDirectoryPath { get; set; }
    public string? TargetDirectoryPath { get; set; }
}
