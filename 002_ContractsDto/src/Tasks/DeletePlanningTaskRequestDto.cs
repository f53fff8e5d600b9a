/*
 * Request identifying a planning task by Id within a project for deletion.
 */
namespace Contracts.Dto.Tasks;

public class DeletePlanningTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid Id { get; set; }
}
