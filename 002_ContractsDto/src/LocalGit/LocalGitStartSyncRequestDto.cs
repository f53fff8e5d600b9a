namespace Contracts.Dto.LocalGit;

/// <summary>
/// MergeTarget is the remote branch merged into BranchName, for example "origin/main".
/// </summary>
public class LocalGitStartSyncRequestDto
{
    public string RepoPath { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string GiteaUsername { get; set; } = string.Empty;
    public string GiteaPassword { get; set; } = string.Empty;
    public string MergeTarget { get; set; } = string.Empty;
}
