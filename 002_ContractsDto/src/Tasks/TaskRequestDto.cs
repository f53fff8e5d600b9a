/*
 * Generic request pairing a project id with a task id.
 */
namespace Contracts.Dto.Tasks;

public class TaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}
