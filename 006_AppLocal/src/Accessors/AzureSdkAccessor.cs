using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace App.Local.Accessors;

public sealed class AzureDeleteCredentialProbeResult
{
    public AzureDeleteCredentialStatus Status { get; init; }
    public string? Detail { get; init; }
}

/// <summary>
/// Checks, step by step, whether the stored refresh token for a tenant still yields a token with
/// subscription CRUD rights. The first failing step sets the status.
/// </summary>
public sealed class AzureSdkDeleteCredentialProbe : IAzureDeleteCredentialProbe
{
    private static readonly TimeSpan TokenTimeout = TimeSpan.FromSeconds(20);

    private readonly AzureSdkAccessor _azureSdkAccessor;

    public AzureSdkDeleteCredentialProbe(AzureSdkAccessor azureSdkAccessor)
    {
        _azureSdkAccessor = azureSdkAccessor;
    }

    public async Task<AzureDeleteCredentialProbeResult> ProbeAsync(
        Guid userId,
        string? tenantId,
        string subscriptionId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(tenantId))
            return new AzureDeleteCredentialProbeResult { Status = AzureDeleteCredentialStatus.TenantMissing };

        // Only a presence check; the token itself is used by GenerateAccessTokenForTenant.
        var refreshToken = SecureLocalStorage.GetStringValue(
            userId.ToString(),
            "AzureRefreshToken:" + tenantId);
        if (string.IsNullOrWhiteSpace(refreshToken))
            return new AzureDeleteCredentialProbeResult { Status = AzureDeleteCredentialStatus.RefreshTokenMissing };

        var tokenTask = _azureSdkAccessor.GenerateAccessTokenForTenant(userId, tenantId);
        // The delay bounds the wait to 20 seconds. Cancellation also ends the delay and is
        // reported as TimedOut. The token task keeps running after it is abandoned.
        var completedToken = await Task.WhenAny(tokenTask, Task.Delay(TokenTimeout, cancellationToken));
        if (completedToken != tokenTask)
            return new AzureDeleteCredentialProbeResult { Status = AzureDeleteCredentialStatus.TimedOut };

        var (accessToken, error) = await tokenTask;
        // Either an error text or an empty token counts as a rejected refresh.
        if (!string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(accessToken))
        {
            return new AzureDeleteCredentialProbeResult
            {
                Status = AzureDeleteCredentialStatus.RefreshRejected,
                Detail = error
            };
        }

        var (hasCrudPermissions, permissionError) =
            await _azureSdkAccessor.CheckSubscriptionCrudPermissions(subscriptionId, accessToken);
        // Only the error text decides here; hasCrudPermissions is not checked.
        if (!string.IsNullOrWhiteSpace(permissionError))
        {
            return new AzureDeleteCredentialProbeResult
            {
                Status = AzureDeleteCredentialStatus.PermissionMissing,
                Detail = permissionError
            };
        }

        return new AzureDeleteCredentialProbeResult { Status = AzureDeleteCredentialStatus.Ok };
    }
}
