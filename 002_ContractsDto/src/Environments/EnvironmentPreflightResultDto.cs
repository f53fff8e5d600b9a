/*
 * Outcome of environment preflight checks: success and message, the same provider reauth flags as
 * progress reports, and optional provisioning info and project.
 */
namespace Contracts.Dto.Environments;

public class EnvironmentPreflightResultDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public bool SupabaseTokenExpired { get; set; }
    public bool SupabaseOrganizationAccessRequired { get; set; }
    public bool SupabaseOperationForbidden { get; set; }
    public bool AzureReauthRequired { get; set; }
    public ProjectProvisioningInfoDto? ProvisioningInfo { get; set; }
    public ProjectFullDto? Project { get; set; }
}
