namespace Contracts.Dto.Environments;

/// <summary>
/// Response after ZensaVex Cloud subdomain provisioning completes (or initiates).
/// </summary>
public class ProvisionZensaVexCloudEnvironmentResponseDto
{
    /// <summary>
    /// FrontendDomain defaults to empty; treat "" as no domain returned.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string FrontendDomain { get; set; } = string.Empty;
}
