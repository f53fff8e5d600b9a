/*
 * Planned tasks matched to commits; the list starts empty.
 */
namespace Contracts.Dto.Tasks;

public class GetTasksByCommitsResponseDto
{
    public List<PlannedTaskDto> Tasks { get; set; } = new();
}
