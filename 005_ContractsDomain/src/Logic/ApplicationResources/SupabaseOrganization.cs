namespace Contracts.Domain.Logic.ApplicationResources;

/// <summary>
/// A Supabase organization as the management API lists it; Id holds the slug when one is given.
/// </summary>
public class SupabaseOrganization
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
