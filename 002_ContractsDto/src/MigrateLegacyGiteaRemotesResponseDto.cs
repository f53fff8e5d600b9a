/*
 * Reports a legacy Gitea remote migration: overall success and message, counts of repositories and
 * of changed, unchanged, skipped and failed results, and details for each repository.
 */
namespace Contracts.Dto;

public class MigrateLegacyGiteaRemotesResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public int RepositoryCount { get; set; }
    public int ChangedCount { get; set; }
    public int UnchangedCount { get; set; }
    public int SkippedCount { get; set; }
    public int FailedCount { get; set; }
    public List<LegacyGiteaRemoteRepositoryResultDto> Repositories { get; set; } = new();
}
