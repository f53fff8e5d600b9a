/*
 * Result of running a batch: overall success, an optional error, and per-step results, a list that
 * starts empty.
 */
namespace Contracts.Dto.RepoFs;

public class BatchedRepoFsResponseDto
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<BatchedRepoFsOperationResultDto> Results { get; set; } = new();
}
