using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

/// <summary>
/// Adds one task to a version's planning queue.
/// </summary>
public class AddVersionPlanningTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public TaskType TaskType { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DevelopmentNarrative { get; set; } = string.Empty;

    /// <summary>
    /// Scheduling dependencies (task ids). PlanningTaskGate uses these for Schedulable
    /// and for the default Updates stop at the Foundation boundary. Validated against
    /// the active version queue; cycles are rejected.
    /// </summary>
    public List<Guid> DependsOnTaskIds { get; set; } = new();

    /// <summary>
    /// Human-readable phase label for chat headers. Optional — derived from the task's
    /// essentiality and topological depth when empty.
    /// </summary>
    public string PlanningPhaseName { get; set; } = string.Empty;

    /// <summary>
    /// Display order for chat headers. Optional — derived at read time when zero.
    /// </summary>
    public int PlanningPhaseOrder { get; set; }

    /// <summary>
    /// Plain bool with no null state, so an omitted value always means false.
    /// </summary>
    public bool AssignPrototypePatch { get; set; }
}
