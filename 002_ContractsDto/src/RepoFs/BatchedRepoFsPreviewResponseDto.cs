/*
 * Result of a batch preview: overall success, an optional error, the previewed items and the
 * failed steps, both lists starting empty.
 */
namespace Contracts.Dto.RepoFs;

public class BatchedRepoFsPreviewResponseDto
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public List<BatchedRepoFsPreviewItemDto> Items { get; set; } = new();
    public List<BatchedRepoFsPreviewFailureDto> Failures { get; set; } = new();
}
