namespace Contracts.Dto.RepoFs;

public class BatchedRepoFsRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public List<BatchedRepoFsOperationDto> Operations { get; set; } = new();
    /// <summary>
    /// When set, only the operations at these indexes are applied (e.g. the ones accepted in a preview).
    /// </summary>
    public List<int>? AcceptedOperationIndexes { get; set; }
}
