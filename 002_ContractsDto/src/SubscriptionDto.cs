/*
 * Holds one subscription's id and display name, as listed under a tenant.
 */
namespace Contracts.Dto;
public class SubscriptionDto
{
    public string SubscriptionId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
}
