/*
 * Reports how one batch step went: its index, the operation, success, a summary, an optional
 * error, and the files regenerated, a list that starts empty.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.RepoFs;

public class BatchedRepoFsOperationResultDto
{
    public int Index { get; set; }
    public BatchedRepoFsOperation Operation { get; set; }
    public bool Success { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string? Error { get; set; }
    public List<string> RegeneratedFiles { get; set; } = new();
}
