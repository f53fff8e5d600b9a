/*
 * Allowlist entry that ValidateClaims matches against the token's azp client id.
 */
namespace ZensaVex.ServiceTransport.Inbound;

public sealed class AllowedServiceCaller
{
    public string ClientId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
