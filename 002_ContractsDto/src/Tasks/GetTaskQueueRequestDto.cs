/*
 * Request naming the project whose task queue is fetched.
 */
namespace Contracts.Dto.Tasks;

public class GetTaskQueueRequestDto
{
    public Guid ProjectId { get; set; }
}
