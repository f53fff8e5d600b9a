/*
 * Tool-call argument naming the task to start; it carries no project id.
 */
namespace Contracts.Dto.Tasks;

public class StartTaskToolDto
{
    public Guid TaskId { get; set; }
}
