/*
 * Update input for a planning task keyed by Id. Its nullable fields let a caller leave values out,
 * while TaskType always carries a value.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Tasks;

public class PlanningTaskUpdateInputDto
{
    public TaskType TaskType { get; set; }
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? DevelopmentNarrative { get; set; }
    public List<Guid>? DependsOnTaskIds { get; set; }
    public string? PlanningPhaseName { get; set; }
    public int? PlanningPhaseOrder { get; set; }
}
