/*
 * Request pairing a project with a user to look up their in-progress task.
 */
namespace Contracts.Dto.Tasks;

public class GetInProgressTaskForUserRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid UserId { get; set; }
}
