using System;

namespace Contracts.Dto.Environments;

public class GetDeploymentStatusRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    /// <summary>
    /// VersionId is nullable; VersionNumber covers environment-level polling when the id does not
    /// resolve.
    /// </summary>
    public Guid? VersionId { get; set; }  // Target version ID for deployment label
    public int? VersionNumber { get; set; }  // Explicit version number for environment-level polling when VersionId doesn't resolve
    public string EnvironmentName { get; set; } = string.Empty;
    /// <summary>
    /// BranchName, RunId and CommitSha default to empty, so "" means not supplied.
    /// </summary>
    public string BranchName { get; set; } = string.Empty;
    public string RunId { get; set; } = string.Empty;
    public string CommitSha { get; set; } = string.Empty;
}
