/*
 * One step of a batch: the repository file-system operation to run and its arguments, which may be
 * null.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.RepoFs;

public class BatchedRepoFsOperationDto
{
    public BatchedRepoFsOperation Operation { get; set; }
    public BatchedRepoFsToolArgsDto? Args { get; set; }
}
