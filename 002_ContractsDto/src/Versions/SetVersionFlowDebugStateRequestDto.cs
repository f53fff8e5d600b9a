namespace Contracts.Dto.Versions;

/// <summary>Development-only version-flow navigation for debug banner controls.</summary>
public class SetVersionFlowDebugStateRequestDto
{
    /// <summary>
    /// StateKey names the flow state to jump to.
    /// </summary>
    public Guid ProjectId { get; set; }
    public string StateKey { get; set; } = string.Empty;
}
