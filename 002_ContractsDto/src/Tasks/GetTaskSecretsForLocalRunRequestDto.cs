/*
 * Request naming a project and a task for local-run secrets.
 */
namespace Contracts.Dto.Tasks;

public class GetTaskSecretsForLocalRunRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
}
