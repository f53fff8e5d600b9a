/*
 * Scores one concern on time and tenant volatility, with a written rationale.
 */
namespace Contracts.Domain.Logic.TaskPlanning;

public class VolatilityAssessment
{
    public string Concern { get; set; } = string.Empty;
    /// <summary>
    /// The integers have no range check here.
    /// </summary>
    public int TimeVolatility { get; set; }
    public int TenantVolatility { get; set; }
    public string Rationale { get; set; } = string.Empty;
}
