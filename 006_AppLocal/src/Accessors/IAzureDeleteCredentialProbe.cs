namespace App.Local.Accessors;

/// <summary>
/// Checks whether the user's saved Azure sign-in for a tenant can still manage a subscription.
/// </summary>
public interface IAzureDeleteCredentialProbe
{
    Task<AzureDeleteCredentialProbeResult> ProbeAsync(
        Guid userId,
        string? tenantId,
        string subscriptionId,
        CancellationToken cancellationToken = default);
}
