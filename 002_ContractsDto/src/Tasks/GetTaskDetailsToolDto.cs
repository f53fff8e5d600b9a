/*
 * Tool-call argument naming the task; it carries no project id.
 */
namespace Contracts.Dto.Tasks;

public class GetTaskDetailsToolDto
{
    public Guid TaskId { get; set; }
}
