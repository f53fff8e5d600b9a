using Contracts.Domain.Enums;

namespace Contracts.Dto;

/// <summary>
/// Update-specific DTO for tool argument payloads.
/// </summary>
public class UpdateDevicePlatformPostureToolCallDto
{
    /// <summary>
    /// New posture with a short description of what changed.
    /// </summary>
    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; }
    public string ChangeSummary { get; set; } = string.Empty;
}
