namespace App.Local.Accessors;

public class LocalAppConfiguration
{
    public string CloudApiUrl { get; set; } = string.Empty;
    public string GiteaHostUrl { get; set; } = string.Empty;
    public string StarterKitPath { get; set; } = string.Empty;
    public string DesktopStarterKitPath { get; set; } = string.Empty;
    public string SupabaseAppClientId { get; set; } = string.Empty;
    public string SupabaseApiUrl { get; set; } = "https://api.supabase.com";
    public string AzureManagementUrl { get; set; } = "https://management.azure.com";
    public string AzureAuthorityUrl { get; set; } = "https://login.microsoftonline.com";
    public string AzureClientId { get; set; } = string.Empty;
    public string AzureLocation { get; set; } = "westeurope";
    public string SupabaseRegion { get; set; } = "eu-central-1";
    public int SupabaseHealthySettleSeconds { get; set; } = 60;
    public string NpmRegistryUrl { get; set; } = "https://registry.npmjs.org";
    public string NugetSearchUrl { get; set; } = "https://azuresearch-usnc.nuget.org/query";
    public string ShadcnRegistryUrl { get; set; } = "https://ui.shadcn.com/r";
}
