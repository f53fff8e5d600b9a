/*
 * Call identity with a server role set; the default set matches role names ignoring case.
 */
namespace ZensaVex.ServiceTransport.Identity;

public sealed record ServiceActor(Guid UserId, string Email)
{
    public IReadOnlySet<string> ServerRoles { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public bool HasServerRole(string role) => ServerRoles.Contains(role);
}
