/*
 * Gives the full view of a project: its names and description, its Gitea repository, config values
 * and environments, the deployment provider and Azure resource group, the active version, and the
 * state of the development environment.
 */
using Contracts.Domain.Enums;
using Contracts.Dto.Projects;

namespace Contracts.Dto;

public class ProjectFullDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? UserFriendlyName { get; set; }
    public string? Description { get; set; }
    public string? GiteaRepoName { get; set; }
    public string? GiteaRepoOwner { get; set; }
    public List<ConfigValueDto> ConfigValues { get; set; } = new();
    public List<ProjectEnvironmentDto> Environments { get; set; } = new();
    public DeploymentProviderType? DeploymentProvider { get; set; }
    public string? AzureResourceGroupName { get; set; }
    public VersionDto? ActiveVersion { get; set; }
    /// <summary>
    /// UseVersionFlow and UsesShadcnUi are nullable bools, so null stays distinct from false.
    /// </summary>
    public bool? UseVersionFlow { get; set; }
    public string? DevelopmentEnvironmentName { get; set; }
    public bool IsDevelopmentEnvironmentReady { get; set; }
    /// <summary>
    /// ProvisioningOperationId is a string here, not a Guid.
    /// </summary>
    public string? ProvisioningOperationId { get; set; }
    public ProjectFlavorDto? Flavor { get; set; }
    public bool? UsesShadcnUi { get; set; }
}
