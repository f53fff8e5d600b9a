using Contracts.Domain.Enums;

namespace Contracts.Dto.Tasks;

/// <summary>
/// Tool form of a partial update; null members are left as they are.
/// </summary>
public class PlanningTaskUpdateToolDto
{
    public TaskType TaskType { get; set; }
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? DevelopmentNarrative { get; set; }
    public List<Guid>? DependsOnTaskIds { get; set; }
    public string? PlanningPhaseName { get; set; }
    public int? PlanningPhaseOrder { get; set; }
    /// <summary>The task's full design part set; empty clears the set back to work with
    /// no design. Omit (null) to leave the task's parts untouched.</summary>
    public List<string>? DesignParts { get; set; }
}
