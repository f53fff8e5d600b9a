/*
 * Task details reply; Task may be null, so check it before use.
 */
namespace Contracts.Dto.Tasks;

public class GetTaskDetailsResponseDto
{
    public PlannedTaskDto? Task { get; set; }
}
