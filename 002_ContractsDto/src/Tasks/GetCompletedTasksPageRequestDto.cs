/*
 * Request for one page of a project's completed tasks, offset by Skip.
 */
namespace Contracts.Dto.Tasks;

public class GetCompletedTasksPageRequestDto
{
    public Guid ProjectId { get; set; }
    public int Skip { get; set; }
    public int Take { get; set; }
}
