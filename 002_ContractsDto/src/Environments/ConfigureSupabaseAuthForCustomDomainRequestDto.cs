/*
 * Names a project, one of its environments and the custom domain to set Supabase auth up for.
 */
namespace Contracts.Dto.Environments;

public class ConfigureSupabaseAuthForCustomDomainRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string CustomDomain { get; set; } = string.Empty;
}
