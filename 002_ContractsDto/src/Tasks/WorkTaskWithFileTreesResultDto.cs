using Contracts.Dto.LocalGit;

namespace Contracts.Dto.Tasks;

/// <summary>
/// Outcome of opening a task for work: its branch, its coding thread and the project's file trees.
/// </summary>
public class WorkTaskWithFileTreesResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Notice { get; set; }
    public PlannedTaskDto? Task { get; set; }
    public Guid ThreadId { get; set; }
    public bool NewThread { get; set; }
    public bool ShouldRefreshThread { get; set; }
    public string? RefreshThreadToken { get; set; }
    public bool HasPendingToolCall { get; set; }
    public bool IsDirectoryInUse { get; set; }
    public LocalGitOperationResultDto? GitOperation { get; set; }
    public FileTreeDirectoryDto? PhysicalFileTree { get; set; }
    public FileTreeDirectoryDto? ArchitectureModelFileTree { get; set; }
}
