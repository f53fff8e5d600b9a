/*
 * Gathers the Azure identifiers for one App Service request: subscription, resource group, name,
 * location, plan id, a single allowed CORS origin and the tenant. Every field defaults to an empty
 * string, not null.
 */
namespace Contracts.Domain.Logic;

public class AzureWebAppRequest
{
    public string SubscriptionId { get; set; } = string.Empty;
    public string ResourceGroupName { get; set; } = string.Empty;
    public string AppServiceName { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string AppServicePlanId { get; set; } = string.Empty;
    public string CorsAllowedOrigin { get; set; } = string.Empty;

    public string TenantId { get; set; } = string.Empty;
}
