namespace Contracts.Domain.Logic;

/// <summary>Transient Supabase database password for a Version Container's managed backend.</summary>
public class ProjectEnvironmentSecret
{
    /// <summary>
    /// Marked SensitiveData so the password is treated as a secret wherever the attribute is
    /// honoured.
    /// </summary>
    [SensitiveData]
    public string? SupabaseDatabasePassword { get; set; }
}
