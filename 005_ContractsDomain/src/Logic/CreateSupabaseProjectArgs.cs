/*
 * Inputs for creating a Supabase project for a user: name, environment, organization, region and a
 * database password marked SensitiveData. All strings default to empty.
 */
namespace Contracts.Domain.Logic;

public class CreateSupabaseProjectArgs
{
    public Guid UserId { get; set; }
    public string ProjectName { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    [SensitiveData]
    public string DatabasePassword { get; set; } = string.Empty;
    public string OrganizationId { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;

}
