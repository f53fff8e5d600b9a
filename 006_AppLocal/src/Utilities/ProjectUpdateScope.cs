using Contracts.Dto;

namespace App.Local.Utilities;

/// <summary>
/// Runs a save of one environment's changes on a copy of the project, so the save never works on
/// (or changes) the caller's project object.
/// </summary>
public static class ProjectUpdateScope
{
    /// <summary>
    /// The copy carries the project-level values and a fresh environment list holding the same
    /// environments; the named environment, matched ignoring case, must be on the project.
    /// </summary>
    public static async Task<T> ForEnvironmentAsync<T>(ProjectFullDto project, string environmentName, Func<ProjectFullDto, Task<T>> save)
    {
        if (!project.Environments.Any(e => string.Equals(e.Name, environmentName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"Environment '{environmentName}' is not on project '{project.Name}'.");
        }

        ProjectFullDto scoped = new ProjectFullDto
        {
            Id = project.Id,
            Name = project.Name,
            UserFriendlyName = project.UserFriendlyName,
            Description = project.Description,
            GiteaRepoName = project.GiteaRepoName,
            GiteaRepoOwner = project.GiteaRepoOwner,
            ConfigValues = project.ConfigValues.ToList(),
            Environments = project.Environments.ToList(),
            DeploymentProvider = project.DeploymentProvider,
            AzureResourceGroupName = project.AzureResourceGroupName,
            ActiveVersion = project.ActiveVersion,
            UseVersionFlow = project.UseVersionFlow,
            DevelopmentEnvironmentName = project.DevelopmentEnvironmentName,
            IsDevelopmentEnvironmentReady = project.IsDevelopmentEnvironmentReady,
            ProvisioningOperationId = project.ProvisioningOperationId,
            Flavor = project.Flavor,
            UsesShadcnUi = project.UsesShadcnUi
        };

        return await save(scoped);
    }
}
