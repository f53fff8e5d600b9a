/*
 * Names a batch step, by index, that could not be previewed, with a summary and an error message.
 */
namespace Contracts.Dto.RepoFs;

public class BatchedRepoFsPreviewFailureDto
{
    public int Index { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}
