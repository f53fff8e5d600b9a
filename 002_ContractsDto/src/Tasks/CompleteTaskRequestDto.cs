/*
 * Request to complete a task, stating whether repository changes are merge-ready.
 */
namespace Contracts.Dto.Tasks;

public class CompleteTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public bool RepositoryChangesReadyForMerge { get; set; }
}
