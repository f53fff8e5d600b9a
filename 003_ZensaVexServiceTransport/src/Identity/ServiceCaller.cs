/*
 * Validated service caller; HasRole uses whatever comparer the Roles set carries.
 */
namespace ZensaVex.ServiceTransport.Identity;

public sealed record ServiceCaller(string ClientId, string Name, IReadOnlySet<string> Roles)
{
    public bool HasRole(string role) => Roles.Contains(role);
}
