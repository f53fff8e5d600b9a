namespace Contracts.Dto.Environments;

/// <summary>
/// BranchName and RunId identify the deployment workflow run to poll for status.
/// </summary>
public class StartDeployEnvironmentResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? BranchName { get; set; }
    public string? RunId { get; set; }
    public Guid TaskId { get; set; }
    public Guid? VersionId { get; set; }
    public int? VersionNumber { get; set; }
    public string CommitSha { get; set; } = string.Empty;
}
