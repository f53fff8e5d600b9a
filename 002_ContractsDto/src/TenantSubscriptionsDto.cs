/*
 * Groups a tenant with its subscriptions. Both of these start non-null, while ErrorMessage starts
 * null.
 */
namespace Contracts.Dto
{
    public class TenantSubscriptionsDto
    {
        public AzureTenantDto Tenant { get; set; } = new AzureTenantDto();
        public List<SubscriptionDto> Subscriptions { get; set; } = new List<SubscriptionDto>();
        public string ErrorMessage { get; set; }
    }
}
