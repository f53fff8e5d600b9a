namespace Contracts.Dto.Tasks;

/// <summary>
/// Tool-call argument holding the Id of the planning task to delete.
/// </summary>
public class PlanningTaskDeleteToolDto
{
    public Guid Id { get; set; }
}
