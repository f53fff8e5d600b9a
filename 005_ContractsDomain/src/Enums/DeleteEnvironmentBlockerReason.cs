namespace Contracts.Domain.Enums;

/// <summary>
/// The second group names the same reasons as the first, as the delete flow reads them.
/// </summary>
public enum DeleteEnvironmentBlockerReason
{
    Unknown,
    PatMissing,
    PatRejected,
    MissingOrganizationAccess,
    AzureTenantMissing,
    AzureRefreshTokenMissing,
    AzureAuthenticationRejected,
    AzurePermissionDenied,
    AzureCheckFailed,

    SupabaseTokenMissing = PatMissing,
    SupabaseTokenExpired = PatRejected,
    SupabaseOrganizationAccessRequired = MissingOrganizationAccess,
    AzureTokenMissing = AzureRefreshTokenMissing,
    AzureTokenExpired = AzureAuthenticationRejected,
    AzureSubscriptionAccessRequired = AzurePermissionDenied
}
