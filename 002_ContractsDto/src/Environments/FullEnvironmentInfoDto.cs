/*
 * Flattens one environment's deployment record into nullable strings: the commit, the Supabase
 * project and connection, the Azure App Service plan and app, and the Azure Static Web App.
 */
namespace Contracts.Dto.Environments;

/// <summary>
/// Project- and environment-level fields of one environment; secret config values carry no value.
/// </summary>
public class FullEnvironmentInfoDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string EnvironmentName { get; set; } = string.Empty;
    public string? CommitSha { get; set; }
    public string? SupabaseProjectName { get; set; }
    public string? SupabaseProjectRef { get; set; }
    /// <summary>
    /// SupabasePort is a string, not a number.
    /// </summary>
    public string? SupabasePort { get; set; }
    public string? SupabaseHost { get; set; }
    public string? AzureAppServicePlanName { get; set; }
    public string? AzureAppServicePlanId { get; set; }
    public string? AzureAppServicePlanSku { get; set; }
    public string? AzureAppServiceName { get; set; }
    public string? AzureAppServiceUrl { get; set; }
    public string? AzureStaticWebAppName { get; set; }
    public string? AzureStaticWebAppUrl { get; set; }
    public string? AzureStaticWebAppSku { get; set; }
    /// <summary>
    /// IssueMessage is nullable, so an environment can carry no issue text.
    /// </summary>
    public string? IssueMessage { get; set; }
    /// <summary>
    /// ConfigValues starts as an empty list, so it is not null after construction unless it is set
    /// to null.
    /// </summary>
    public List<ConfigValueDto> ConfigValues { get; set; } = new();
}
