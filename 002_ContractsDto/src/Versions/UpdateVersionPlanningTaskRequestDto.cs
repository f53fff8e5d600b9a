using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

/// <summary>
/// Partial update: null fields stay unchanged.
/// </summary>
public class UpdateVersionPlanningTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid Id { get; set; }
    /// <summary>
    /// Not nullable, so the task type is always sent and always applied.
    /// </summary>
    public TaskType TaskType { get; set; }
    public string? Name { get; set; }
    public string? DevelopmentNarrative { get; set; }

    /// <summary>
    /// When set, replaces DependsOnTaskIds (set to empty list to clear).
    /// </summary>
    public List<Guid>? DependsOnTaskIds { get; set; }

    /// <summary>
    /// Phase display label for chat headers. Null leaves the value untouched.
    /// </summary>
    public string? PlanningPhaseName { get; set; }

    /// <summary>
    /// Phase display order. Null leaves the value untouched.
    /// </summary>
    public int? PlanningPhaseOrder { get; set; }

    /// <summary>
    /// Plain bool, so leaving it out sends false rather than meaning no change.
    /// </summary>
    public bool AssignPrototypePatch { get; set; }
}
