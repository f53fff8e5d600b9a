/*
 * Asks for a preview of a list of file-system operations on a named project; the list starts
 * empty.
 */
namespace Contracts.Dto.RepoFs;

public class BatchedRepoFsPreviewRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public List<BatchedRepoFsOperationDto> Operations { get; set; } = new();
}
