/*
 * Reply with the matching task; Task is nullable, so callers must check it.
 */
namespace Contracts.Dto.Tasks;

public class GetTaskByBranchNameResponseDto
{
    public PlannedTaskDto? Task { get; set; }
}
