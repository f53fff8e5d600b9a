namespace Contracts.Domain.Enums;

/// <summary>
/// The provider a delete blocker names; Supabase is zero and so the default.
/// </summary>
public enum EnvironmentCredentialProvider
{
    Supabase,
    Azure
}
