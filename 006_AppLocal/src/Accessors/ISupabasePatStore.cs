using Contracts.Dto;

namespace App.Local.Accessors;

/// <summary>
/// The Supabase personal access token saved for a user on this device.
/// </summary>
public interface ISupabasePatStore
{
    SupabasePatDto? GetSupabaseToken(Guid userId);
}
