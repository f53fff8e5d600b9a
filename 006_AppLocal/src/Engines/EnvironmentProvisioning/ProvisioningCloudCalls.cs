using App.Local.Accessors;
using Contracts.Dto;

namespace App.Local.Engines.EnvironmentProvisioning;

/// <summary>
/// The cloud calls every provisioning engine makes: the project, the workspace's provisioning
/// info, saving the project, and running one step while keeping its error as text.
/// </summary>
internal static class ProvisioningCloudCalls
{
    public static Task<ProjectFullDto> GetProjectAsync(CloudServiceAccessor cloud, Guid projectId) =>
        cloud.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull", new ProjectIdDto { ProjectId = projectId });

    public static Task<ProjectProvisioningInfoDto> GetProvisioningInfoAsync(CloudServiceAccessor cloud, Guid projectId) =>
        cloud.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>("ProjectManager", "GetProjectProvisioningInfoAsync", new ProjectIdDto { ProjectId = projectId });

    /// <summary>
    /// Saves the project; a failed answer is thrown so it lands in the step's error.
    /// </summary>
    public static async Task SaveProjectAsync(CloudServiceAccessor cloud, ProjectFullDto project)
    {
        var result = await cloud.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project);
        if (result == null || !result.Success)
            throw new InvalidOperationException(result?.Message ?? "The project could not be saved.");
    }

    /// <summary>
    /// Runs the action and returns null, or the exception's message when it throws.
    /// </summary>
    public static async Task<string?> TryAsync(Func<Task> action)
    {
        try
        {
            await action();
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Sets or adds a plain config value on the environment, matched by name.
    /// </summary>
    public static void SetConfigValue(ProjectEnvironmentDto environment, string name, Contracts.Domain.Enums.ConfigType type, string value)
    {
        environment.ConfigValues ??= new List<ConfigValueDto>();
        var existing = environment.ConfigValues.FirstOrDefault(c => c.Name == name);
        if (existing == null)
        {
            environment.ConfigValues.Add(new ConfigValueDto(name, type, value, false));
            return;
        }

        existing.Value = value;
        existing.IsSecret = false;
        existing.SecretId = null;
    }
}
