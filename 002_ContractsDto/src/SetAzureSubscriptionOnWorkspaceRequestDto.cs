/*
 * Asks to attach an Azure subscription and tenant, both given as strings, to the workspace with
 * this id.
 */
namespace Contracts.Dto;

public class SetAzureSubscriptionOnWorkspaceRequestDto
{
    public Guid WorkspaceId { get; set; }
    public string AzureSubscriptionId { get; set; } = string.Empty;
    public string AzureTenantId { get; set; } = string.Empty;
}
