/*
 * Reply to an add-planning-task call: success flag, optional message, task id.
 */
namespace Contracts.Dto.Tasks;

public class AddPlanningTaskResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Guid TaskId { get; set; }
}
