using App.Local.Utilities;
using Contracts.Dto;

namespace App.Local.Engines;

/// <summary>
/// Names the Azure resources of a project and its environments. Web app and Static Web App names
/// are global in Azure, so they carry a short piece of the project id.
/// </summary>
public class AzureResourceEngine
{
    public const string DefaultAppServicePlanSku = "B1";
    public const string DefaultStaticWebAppSku = "Free";

    public string GetResourceGroupName(ProjectFullDto project) =>
        string.IsNullOrWhiteSpace(project.AzureResourceGroupName)
            ? "rg-" + NameNormalizer.ToSafeName(project.Name, 40)
            : project.AzureResourceGroupName;

    public string GetAppServicePlanName(ProjectFullDto project, ProjectEnvironmentDto environment) =>
        BaseName(project, environment) + "-plan";

    public string GetWebAppName(ProjectFullDto project, ProjectEnvironmentDto environment) =>
        BaseName(project, environment) + "-api";

    public string GetStaticWebAppName(ProjectFullDto project, ProjectEnvironmentDto environment) =>
        BaseName(project, environment) + "-web";

    private static string BaseName(ProjectFullDto project, ProjectEnvironmentDto environment)
    {
        var environmentName = NameNormalizer.ToAzureEnvironmentName(environment.Name);
        return $"{NameNormalizer.ToSafeName(project.Name, 20)}-{(environmentName.Length == 0 ? "env" : environmentName)}-{project.Id.ToString("N")[..6]}";
    }
}
