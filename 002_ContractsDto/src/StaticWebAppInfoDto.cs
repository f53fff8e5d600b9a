namespace Contracts.Dto;

/// <summary>
/// An Azure Static Web App's name, address, SKU and deployment token.
/// </summary>
public class StaticWebAppInfoDto
{
    public string Name { get; set; } = string.Empty;
    public string? Url { get; set; }
    public string? Sku { get; set; }
    public string? DeploymentToken { get; set; }
}
