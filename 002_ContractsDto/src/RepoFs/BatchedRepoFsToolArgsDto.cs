namespace Contracts.Dto.RepoFs;

public class BatchedRepoFsToolArgsDto
{
    public string? FilePath { get; set; }
    public string? NewContent { get; set; }
    /// <summary>
    /// EditFile/ReplaceFile: a unified diff applied to the current content when NewContent is absent.
    /// </summary>
    public string? UnifiedDiff { get; set; }
    public string? SourceFilePath { get; set; }
    public string? TargetFilePath { get; set; }
    public string? DirectoryPath { get; set; }
    public bool? ConfirmDelete { get; set; }
    public string? SourceDirectoryPath { get; set; }
    public string? TargetDirectoryPath { get; set; }
}
