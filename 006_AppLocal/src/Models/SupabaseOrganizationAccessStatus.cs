namespace App.Local.Models;

/// <summary>
/// Outcome of checking that a Supabase token can reach the workspace's organization. HasAccess and
/// MissingAccess are the preflight's names for Available and PermissionDenied.
/// </summary>
public enum SupabaseOrganizationAccessStatus
{
    Available,
    AuthenticationRequired,
    PermissionDenied,
    RateLimited,
    ProviderUnavailable,
    Failed,
    TimedOut,

    HasAccess = Available,
    MissingAccess = PermissionDenied
}
