/*
 * Result of ensuring a version branch: success, an optional message, the version, and the local
 * git operation's outcome, both of which may be null.
 */
using Contracts.Dto.LocalGit;
using Contracts.Dto.Projects;

namespace Contracts.Dto.Versions;

public class EnsureVersionBranchResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public VersionDto? Version { get; set; }
    public LocalGitOperationResultDto? GitOperation { get; set; }
}
