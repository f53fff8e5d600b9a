namespace Contracts.Dto.LocalGit;

/// <summary>
/// StashMarker names the work-in-progress commit made when the branch has to be reopened first.
/// </summary>
public class LocalGitSaveBranchRequestDto
{
    public string RepoPath { get; set; } = string.Empty;
    public string BranchName { get; set; } = string.Empty;
    public string GiteaUsername { get; set; } = string.Empty;
    public string GiteaPassword { get; set; } = string.Empty;
    public string CommitMessage { get; set; } = string.Empty;
    public string AuthorName { get; set; } = string.Empty;
    public string AuthorEmail { get; set; } = string.Empty;
    public string StashMarker { get; set; } = string.Empty;
}
