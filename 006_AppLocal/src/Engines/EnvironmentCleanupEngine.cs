using App.Local.Accessors;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Utilities.I18n;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Engines;

/// <summary>
/// Removes what a project's environments hold in Azure and Supabase when the project goes, and
/// the project's Azure resource group once no environment uses it any more.
/// </summary>
public class EnvironmentCleanupEngine
{
    private readonly AzureEnvironmentProvisioningEngine _azureEnvironmentProvisioningEngine;
    private readonly SupabaseEnvironmentProvisioningEngine _supabaseEnvironmentProvisioningEngine;
    private readonly AzureSdkAccessor _azureSdkAccessor;
    private readonly LocalUserContextService _userContextService;
    private readonly LocalizerFactory _localizerFactory;

    public EnvironmentCleanupEngine(
        AzureEnvironmentProvisioningEngine azureEnvironmentProvisioningEngine,
        SupabaseEnvironmentProvisioningEngine supabaseEnvironmentProvisioningEngine,
        AzureSdkAccessor azureSdkAccessor,
        LocalUserContextService userContextService,
        LocalizerFactory localizerFactory)
    {
        _azureEnvironmentProvisioningEngine = azureEnvironmentProvisioningEngine;
        _supabaseEnvironmentProvisioningEngine = supabaseEnvironmentProvisioningEngine;
        _azureSdkAccessor = azureSdkAccessor;
        _userContextService = userContextService;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Deletes the environment's Azure resources, then its Supabase project, clearing the fields of
    /// whatever is gone on the given environment. ZensaVex Cloud machines are the cloud's to stop.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> CleanupCloudResourcesForEnvironmentAsync(
        ProjectFullDto project,
        ProjectProvisioningInfoDto provisioningInfo,
        ProjectEnvironmentDto environment,
        Guid userId)
    {
        var context = new EnvironmentProvisioningContext
        {
            UserId = userId,
            Request = new CreateEnvironmentRequestDto { ProjectId = project.Id, EnvironmentName = environment.Name },
            ProvisioningInfo = provisioningInfo,
            Project = project,
            Environment = environment
        };

        if (project.DeploymentProvider.GetValueOrDefault() != DeploymentProviderType.ZensaVexCloud)
        {
            await foreach (var progress in _azureEnvironmentProvisioningEngine.DeprovisionAsync(context))
                yield return progress;
        }

        await foreach (var progress in _supabaseEnvironmentProvisioningEngine.DeprovisionAsync(context))
            yield return progress;
    }

    /// <summary>
    /// Deletes the project's resource group when no environment still names an Azure resource and
    /// the group holds nothing. Null when there was nothing to delete; otherwise one step, left
    /// unfinished with the error when the deletion failed.
    /// </summary>
    public async Task<EnvironmentOperationProgressDto?> CleanupAzureResourceGroupIfUnusedAsync(
        ProjectFullDto project,
        ProjectProvisioningInfoDto provisioningInfo)
    {
        var resourceGroupName = project.AzureResourceGroupName;
        var userId = _userContextService.UserId;
        if (string.IsNullOrWhiteSpace(resourceGroupName) ||
            string.IsNullOrWhiteSpace(provisioningInfo?.AzureSubscriptionId) ||
            userId == null)
            return null;

        var stillUsed = (project.Environments ?? new List<ProjectEnvironmentDto>()).Any(environment =>
            !string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName) ||
            !string.IsNullOrWhiteSpace(environment.AzureAppServiceName) ||
            !string.IsNullOrWhiteSpace(environment.AzureAppServicePlanName));
        if (stillUsed)
            return null;

        var t = await _localizerFactory.CreateAsync();
        var step = new EnvironmentOperationStepDto { StepName = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureResourceGroupStep), resourceGroupName) };
        var progress = new EnvironmentOperationProgressDto { Steps = new List<EnvironmentOperationStepDto> { step } };
        var deleted = false;
        var error = await ProvisioningCloudCalls.TryAsync(async () =>
        {
            var (token, tokenError) = await _azureSdkAccessor.GenerateAccessTokenForTenant(userId.Value, provisioningInfo.AzureTenantId);
            if (!string.IsNullOrWhiteSpace(tokenError) || string.IsNullOrWhiteSpace(token))
                throw new InvalidOperationException(tokenError ?? t.T(LocalStringKey.Project_AzureAuthRequired));

            // Resources made outside this product keep the group alive.
            var remaining = await _azureSdkAccessor.CountResourceGroupResourcesAsync(provisioningInfo.AzureSubscriptionId, resourceGroupName, token);
            if (remaining != 0)
                return;

            await _azureSdkAccessor.DeleteResourceGroupAsync(provisioningInfo.AzureSubscriptionId, resourceGroupName, token);
            deleted = true;
        });

        if (error != null)
        {
            step.ErrorMessage = string.Format(t.T(LocalStringKey.Cleanup_DeleteAzureResourceGroupFailed), error);
            return progress;
        }

        if (!deleted)
            return null;
        step.IsCompleted = true;
        return progress;
    }
}
