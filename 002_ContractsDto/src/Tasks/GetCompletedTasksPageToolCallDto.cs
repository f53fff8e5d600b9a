/*
 * Tool-call paging arguments; Take defaults to 50 and Skip to zero.
 */
namespace Contracts.Dto.Tasks;

public class GetCompletedTasksPageToolCallDto
{
    public int Skip { get; set; }
    public int Take { get; set; } = 50;
}
