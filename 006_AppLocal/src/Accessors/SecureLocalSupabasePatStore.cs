/*
 * Reads a user's stored Supabase token from secure local storage, keyed by the user id as a
 * string.
 */
using System;
using Contracts.Dto;

namespace App.Local.Accessors;

public sealed class SecureLocalSupabasePatStore : ISupabasePatStore
{
    public SupabasePatDto? GetSupabaseToken(Guid userId)
    {
        return SecureLocalStorage.GetSupabaseToken(userId.ToString());
    }
}
