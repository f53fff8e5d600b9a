/*
 * Reports a conflict left by a local git operation: its kind, the operation name, the branch, an
 * optional merge target, whether unmerged entries remain, and the conflicted files.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.LocalGit;

public class LocalGitConflictReportDto
{
    public LocalGitConflictKind Kind { get; set; }
    public string Operation { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string? MergeTarget { get; set; }
    public bool HasUnmergedEntries { get; set; }
    public List<LocalGitConflictFileDto> Files { get; set; } = new();
}
