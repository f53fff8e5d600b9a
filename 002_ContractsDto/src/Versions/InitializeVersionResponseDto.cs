using Contracts.Dto.LocalGit;
using Contracts.Dto.Projects;

namespace Contracts.Dto.Versions;

/// <summary>
/// CreatedVersion tells a version made by this call from one that already existed; Version and
/// CreatedVersion are set on failures that happen after the version was found or made.
/// </summary>
public class InitializeVersionResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public VersionDto? Version { get; set; }
    public bool CreatedVersion { get; set; }
    public LocalGitOperationResultDto? GitOperation { get; set; }
}
