/*
 * Gives the workspace id, the Azure subscription and tenant ids, and an optional Supabase
 * organization id for provisioning.
 */
namespace Contracts.Dto;

public class ProjectProvisioningInfoDto
{
    public Guid WorkspaceId { get; set; }
    public string AzureSubscriptionId { get; set; } = string.Empty;
    public string AzureTenantId { get; set; } = string.Empty;
    public string? SupabaseOrganizationId { get; set; }
}
