/*
 * Groups workflows to plan, all workflow summaries, and startable task summaries for one view.
 */
namespace Contracts.Dto.Tasks;

public class ProjectTaskViewDto
{
    public List<WorkflowToPlanDto> WorkflowsToPlan { get; set; } = new();
    public List<WorkflowSummaryDto> AllWorkflows { get; set; } = new();
    public List<PlanningTaskSummaryDto> StartableTasks { get; set; } = new();
}
