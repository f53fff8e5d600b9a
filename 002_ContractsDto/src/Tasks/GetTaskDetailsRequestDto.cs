/*
 * Request naming a project and a task whose details are fetched.
 */
namespace Contracts.Dto.Tasks;

public class GetTaskDetailsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}
