/*
 * Request carrying a project id and a list of task ids, which starts empty rather than null.
 */
namespace Contracts.Dto.Tasks;

public class AcknowledgeTaskPlanningCompletionReportsRequestDto
{
    public Guid ProjectId { get; set; }
    public List<Guid> TaskIds { get; set; } = new();
}
