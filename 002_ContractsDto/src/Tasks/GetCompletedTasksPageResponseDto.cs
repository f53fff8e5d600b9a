/*
 * A page of completed task summaries alongside a TotalCount value.
 */
namespace Contracts.Dto.Tasks;

public class GetCompletedTasksPageResponseDto
{
    public int TotalCount { get; set; }
    public List<PlanningTaskSummaryDto> Tasks { get; set; } = [];
}
