/*
 * Request to add a planning task to a project, carrying its type, name, narrative, prerequisite
 * task ids, phase name and order, design parts and an optional source item id; both lists start
 * empty.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Tasks;

public class AddPlanningTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public TaskType TaskType { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DevelopmentNarrative { get; set; } = string.Empty;
    public List<Guid> DependsOnTaskIds { get; set; } = new();
    public string PlanningPhaseName { get; set; } = string.Empty;
    public int PlanningPhaseOrder { get; set; }
    public List<string> DesignParts { get; set; } = new();
    public Guid? FromLaterItemId { get; set; }
}
