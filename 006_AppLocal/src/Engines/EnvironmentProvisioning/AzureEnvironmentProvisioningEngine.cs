/*
 * Creates and removes the Azure hosting of one project environment and checks beforehand that the
 * user may do so. PreflightAsync confirms the subscription, tenant, sign-in token and permissions;
 * ProvisionAsync then creates the resources step by step on the shared context's project and
 * environment objects; FinalizeAsync stores deployment secrets; DeprovisionAsync deletes the
 * resources again. Each operation adds steps to one progress object through Step, and reports it
 * before each call and after the outcome. Fail ends the run, while Finish records a failure and
 * lets the run continue. Resource names come from AzureResourceEngine unless the environment
 * already holds a name.
 */
using App.Local.Accessors;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Utilities.I18n;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Engines.EnvironmentProvisioning;

/// <summary>
/// An environment's Azure hosting: the project's resource group, an App Service plan with a web
/// app for the API, and a Static Web App for the front end. The publish profile and the
/// deployment token are kept as project secrets.
/// </summary>
public class AzureEnvironmentProvisioningEngine : IEnvironmentProvisioningEngine
{
    /// <summary>
    /// Used only by PreflightAsync, where a slow token request must not block the check.
    /// </summary>
    private static readonly TimeSpan TokenTimeout = TimeSpan.FromSeconds(20);

    private readonly AzureSdkAccessor _azureSdkAccessor;
    private readonly AzureResourceEngine _azureResourceEngine;
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly LocalUserContextService _userContextService;
    private readonly LocalAppConfiguration _appConfiguration;
    private readonly LocalizerFactory _localizerFactory;

    public AzureEnvironmentProvisioningEngine(
        AzureSdkAccessor azureSdkAccessor,
        AzureResourceEngine azureResourceEngine,
        CloudServiceAccessor cloudServiceAccessor,
        LocalUserContextService userContextService,
        LocalAppConfiguration appConfiguration,
        LocalizerFactory localizerFactory)
    {
        _azureSdkAccessor = azureSdkAccessor;
        _azureResourceEngine = azureResourceEngine;
        _cloudServiceAccessor = cloudServiceAccessor;
        _userContextService = userContextService;
        _appConfiguration = appConfiguration;
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Checks that the workspace has an Azure subscription and tenant, that the user's saved
    /// sign-in still gives a token (within 20 seconds), and that it may manage the subscription.
    /// </summary>
    public async Task<EnvironmentPreflightResultDto?> PreflightAsync(NonProductionEnvironmentRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        // Preflight fails early with a message, not an exception, when the project has no
        // provisioning info in the cloud.
        var provisioningInfo = await ProvisioningCloudCalls.GetProvisioningInfoAsync(_cloudServiceAccessor, request.ProjectId);
        if (provisioningInfo == null)
            return new EnvironmentPreflightResultDto { Message = t.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound) };
        if (string.IsNullOrWhiteSpace(provisioningInfo.AzureSubscriptionId) || string.IsNullOrWhiteSpace(provisioningInfo.AzureTenantId))
            return new EnvironmentPreflightResultDto { Message = t.T(LocalStringKey.Project_WorkspaceMissingSupabaseOrAzureConnections) };

        var userId = _userContextService.UserId;
        if (userId == null)
            return new EnvironmentPreflightResultDto { Message = t.T(LocalStringKey.User_MissingUserContext) };

        // The token task is started first and raced against a delay below. If the delay wins, the
        // user is asked to sign in again rather than left waiting.
        var tokenTask = _azureSdkAccessor.GenerateAccessTokenForTenant(userId.Value, provisioningInfo.AzureTenantId);
        if (await Task.WhenAny(tokenTask, Task.Delay(TokenTimeout)) != tokenTask)
            return new EnvironmentPreflightResultDto { AzureReauthRequired = true, Message = t.T(LocalStringKey.Project_AzureAuthTimedOut) };

        // Awaiting here cannot block, because WhenAny has already shown that this task finished.
        var (accessToken, tokenError) = await tokenTask;
        if (!string.IsNullOrWhiteSpace(tokenError) || string.IsNullOrWhiteSpace(accessToken))
            return new EnvironmentPreflightResultDto { AzureReauthRequired = true, Message = tokenError ?? t.T(LocalStringKey.Project_AzureAuthRequired) };

        // Only the error text decides the outcome; the first value of the returned pair is
        // discarded.
        var (_, permissionError) = await _azureSdkAccessor.CheckSubscriptionCrudPermissions(provisioningInfo.AzureSubscriptionId, accessToken);
        if (!string.IsNullOrWhiteSpace(permissionError))
        {
            return new EnvironmentPreflightResultDto
            {
                Message = string.Format(t.T(LocalStringKey.Project_AzureInsufficientPermissionsForSubscription), provisioningInfo.AzureSubscriptionId, permissionError)
            };
        }

        // The project is fetched only on the success path and handed back with the provisioning
        // info for the caller to use next.
        return new EnvironmentPreflightResultDto
        {
            Success = true,
            ProvisioningInfo = provisioningInfo,
            Project = await ProvisioningCloudCalls.GetProjectAsync(_cloudServiceAccessor, request.ProjectId)
        };
    }

    /// <summary>
    /// Runs five steps in a fixed order: resource group, plan, web app, Static Web App, then saving
    /// the project. Each step is added and reported before its cloud call. The first failure yields
    /// an error and stops, so later resources are never created without the ones they depend on.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> ProvisionAsync(EnvironmentProvisioningContext context)
    {
        var t = await _localizerFactory.CreateAsync();
        var project = context.Project;
        var environment = context.Environment;
        var subscriptionId = context.ProvisioningInfo.AzureSubscriptionId;
        var progress = new EnvironmentOperationProgressDto { EnvironmentName = environment.Name };

        // Assigned inside the first step's call and reused by every later step, so the token is
        // fetched only once per run.
        string accessToken = string.Empty;
        var resourceGroupName = _azureResourceEngine.GetResourceGroupName(project);
        var location = _appConfiguration.AzureLocation;
        var step = Step(progress, t.T(LocalStringKey.Project_StepEnsuringAzureResourceGroup));
        yield return progress.WithProgress();
        // TryAsync returns the failure as a non-null error instead of throwing, which is what each
        // check below tests.
        var error = await ProvisioningCloudCalls.TryAsync(async () =>
        {
            accessToken = await TokenAsync(context);
            // The location returned for the group replaces the configured one. Later resources are
            // then created in that location, for example when the group already existed elsewhere.
            location = await _azureSdkAccessor.EnsureResourceGroupAsync(subscriptionId, resourceGroupName, location, accessToken);
            // Set on the shared project object only after the group call succeeds; nothing is
            // saved until the final step.
            project.AzureResourceGroupName = resourceGroupName;
        });
        if (error != null)
        {
            yield return Fail(progress, step, string.Format(t.T(LocalStringKey.Project_FailedToEnsureAzureResourceGroup), error));
            yield break;
        }
        step.IsCompleted = true;

        // An existing name on the environment is reused, so running provisioning again targets the
        // same plan instead of deriving a new name. Derived names carry the first six hex digits
        // of the project id.
        var planName = environment.AzureAppServicePlanName ?? _azureResourceEngine.GetAppServicePlanName(project, environment);
        var planSku = environment.AzureAppServicePlanSku ?? AzureResourceEngine.DefaultAppServicePlanSku;
        step = Step(progress, t.T(LocalStringKey.Project_StepCreatingAzureAppServicePlan));
        yield return progress.WithProgress();
        error = await ProvisioningCloudCalls.TryAsync(async () =>
        {
            // Name and SKU are written back only after the plan call returns. A failed call leaves
            // the environment without them, and the default SKU is used next time.
            environment.AzureAppServicePlanId = await _azureSdkAccessor.CreateAppServicePlanAsync(subscriptionId, resourceGroupName, planName, planSku, location, accessToken);
            environment.AzureAppServicePlanName = planName;
            environment.AzureAppServicePlanSku = planSku;
        });
        if (error != null)
        {
            yield return Fail(progress, step, string.Format(t.T(LocalStringKey.Project_FailedToCreateAzureAppServicePlan), error));
            yield break;
        }
        step.IsCompleted = true;

        var webAppName = environment.AzureAppServiceName ?? _azureResourceEngine.GetWebAppName(project, environment);
        step = Step(progress, t.T(LocalStringKey.Project_StepCreatingAzureWebApp));
        yield return progress.WithProgress();
        error = await ProvisioningCloudCalls.TryAsync(async () =>
        {
            // The plan id is non-null here because a failed plan step has already ended the run.
            environment.AzureAppServiceUrl = await _azureSdkAccessor.CreateWebAppAsync(subscriptionId, resourceGroupName, webAppName, environment.AzureAppServicePlanId!, location, accessToken);
            environment.AzureAppServiceName = webAppName;
        });
        if (error != null)
        {
            yield return Fail(progress, step, string.Format(t.T(LocalStringKey.Project_FailedToCreateAzureWebApp), error));
            yield break;
        }
        step.IsCompleted = true;

        var staticWebAppName = environment.AzureStaticWebAppName ?? _azureResourceEngine.GetStaticWebAppName(project, environment);
        var staticSku = environment.AzureStaticWebAppSku ?? AzureResourceEngine.DefaultStaticWebAppSku;
        step = Step(progress, t.T(LocalStringKey.Project_StepCreatingAzureStaticWebApp));
        yield return progress.WithProgress();
        error = await ProvisioningCloudCalls.TryAsync(async () =>
        {
            // On success, the URL returned by the create call is written to the environment
            // together with the name and SKU used.
            environment.AzureStaticWebAppUrl = await _azureSdkAccessor.CreateStaticWebAppAsync(subscriptionId, resourceGroupName, staticWebAppName, staticSku, location, accessToken);
            environment.AzureStaticWebAppName = staticWebAppName;
            environment.AzureStaticWebAppSku = staticSku;
        });
        if (error != null)
        {
            yield return Fail(progress, step, string.Format(t.T(LocalStringKey.Project_FailedToCreateAzureStaticWebApp), error));
            yield break;
        }
        step.IsCompleted = true;

        // The resource names are saved at once, so a later failure still leaves them findable
        // for deletion.
        step = Step(progress, t.T(LocalStringKey.Project_StepPersistEnvironmentConfig));
        yield return progress.WithProgress();
        // This is the one save in the run. Fields set by the earlier steps reach the cloud only if
        // all four resource steps succeed.
        error = await ProvisioningCloudCalls.TryAsync(() => ProvisioningCloudCalls.SaveProjectAsync(_cloudServiceAccessor, project));
        if (error != null)
        {
            yield return Fail(progress, step, string.Format(t.T(LocalStringKey.Project_FailedToPersistEnvironmentConfig), error));
            yield break;
        }
        step.IsCompleted = true;
        yield return progress.WithSuccess();
    }

    /// <summary>
    /// Stores the web app's publish profile and the Static Web App's deployment token as project
    /// secrets, so the deploy workflow can use them, and saves their ids on the environment.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> FinalizeAsync(EnvironmentProvisioningContext context)
    {
        var t = await _localizerFactory.CreateAsync();
        var project = context.Project;
        var environment = context.Environment;
        var subscriptionId = context.ProvisioningInfo.AzureSubscriptionId;
        var progress = new EnvironmentOperationProgressDto { EnvironmentName = environment.Name };
        var step = Step(progress, t.T(LocalStringKey.Project_StepPersistEnvironmentConfig));
        yield return progress.WithProgress();

        // Token, lookups, secret storage and save run inside one TryAsync. Any failure therefore
        // marks this single step as failed, and changes already made to the environment are left
        // unsaved.
        var error = await ProvisioningCloudCalls.TryAsync(async () =>
        {
            // Finalize fetches its own token instead of reusing one from ProvisionAsync.
            var accessToken = await TokenAsync(context);
            if (!string.IsNullOrWhiteSpace(environment.AzureAppServiceName))
            {
                // Relies on the resource group name that ProvisionAsync stored on the project.
                var appService = await _azureSdkAccessor.GetAppServiceInfoAsync(subscriptionId, project.AzureResourceGroupName!, environment.AzureAppServiceName, accessToken);
                // When the lookup returns no URL, the URL already on the environment is kept.
                environment.AzureAppServiceUrl = appService.Url ?? environment.AzureAppServiceUrl;
                if (!string.IsNullOrWhiteSpace(appService.PublishProfileXml))
                {
                    // StoreSecretAsync yields null when storing fails, and that null replaces any
                    // id the environment held before.
                    environment.AzureAppServicePublishProfileId = await StoreSecretAsync(project, appService.PublishProfileXml,
                        $"{environment.AzureAppServiceName} Publish Profile",
                        $"App Service Publish Profile XML for {environment.AzureAppServiceName} in {project.AzureResourceGroupName}.");
                }
            }

            // Each resource is looked up only if the environment names it, so finalizing an
            // environment with one resource still works.
            if (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName))
            {
                var staticWebApp = await _azureSdkAccessor.GetStaticWebAppInfoAsync(subscriptionId, project.AzureResourceGroupName!, environment.AzureStaticWebAppName, context.ProvisioningInfo.AzureTenantId);
                environment.AzureStaticWebAppUrl = staticWebApp.Url ?? environment.AzureStaticWebAppUrl;
                if (!string.IsNullOrWhiteSpace(staticWebApp.DeploymentToken))
                {
                    environment.AzureStaticWebAppDeploymentTokenId = await StoreSecretAsync(project, staticWebApp.DeploymentToken,
                        $"{environment.AzureStaticWebAppName} Deployment Token",
                        $"Azure Static Web App Deployment Token for {environment.AzureStaticWebAppName} in {project.AzureResourceGroupName}.");
                }
            }

            await ProvisioningCloudCalls.SaveProjectAsync(_cloudServiceAccessor, project);
        });
        if (error != null)
        {
            yield return Fail(progress, step, string.Format(t.T(LocalStringKey.Project_FailedToFinalizeAzureAppServiceSettings), error));
            yield break;
        }
        step.IsCompleted = true;
        yield return progress.WithSuccess();
    }

    /// <summary>
    /// Deletes the Static Web App, the web app and the plan, clearing each field whose resource is
    /// gone, then saves the environment. A failed deletion leaves its field set and its step
    /// unfinished with the error, and the other deletions still run.
    /// </summary>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeprovisionAsync(EnvironmentProvisioningContext context)
    {
        var t = await _localizerFactory.CreateAsync();
        var project = context.Project;
        var environment = context.Environment;
        var subscriptionId = context.ProvisioningInfo.AzureSubscriptionId;
        var resourceGroupName = project.AzureResourceGroupName;
        var progress = new EnvironmentOperationProgressDto { EnvironmentName = environment.Name };
        // With no resource group, or no Azure names on the environment, nothing is yielded at all:
        // no step appears and nothing is saved.
        if (string.IsNullOrWhiteSpace(resourceGroupName) ||
            (string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName) &&
             string.IsNullOrWhiteSpace(environment.AzureAppServiceName) &&
             string.IsNullOrWhiteSpace(environment.AzureAppServicePlanName)))
            yield break;

        string accessToken = string.Empty;
        // The token is requested once. If that fails, the error stands in for every delete below,
        // so each step is reported failed, no delete call is made and every name stays set.
        var tokenError = await ProvisioningCloudCalls.TryAsync(async () => accessToken = await TokenAsync(context));

        if (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName))
        {
            var step = Step(progress, t.T(LocalStringKey.Cleanup_DeleteAzureStaticWebAppStep));
            yield return progress.WithProgress();
            // Because of ??, the delete runs only when there was no token error.
            var error = tokenError ?? await ProvisioningCloudCalls.TryAsync(() =>
                _azureSdkAccessor.DeleteStaticWebAppAsync(subscriptionId, resourceGroupName, environment.AzureStaticWebAppName, accessToken));
            if (error == null)
            {
                // Clearing the name matters: once it is empty, this step and the emptiness check
                // at the top skip this resource on a later cleanup.
                environment.AzureStaticWebAppName = null;
                environment.AzureStaticWebAppUrl = null;
                environment.AzureStaticWebAppSku = null;
                environment.AzureStaticWebAppDeploymentTokenId = null;
            }
            yield return Finish(progress, step, error, LocalStringKey.Cleanup_DeleteAzureStaticWebAppFailed, t);
        }

        if (!string.IsNullOrWhiteSpace(environment.AzureAppServiceName))
        {
            var step = Step(progress, t.T(LocalStringKey.Cleanup_DeleteAzureWebAppStep));
            yield return progress.WithProgress();
            var error = tokenError ?? await ProvisioningCloudCalls.TryAsync(() =>
                _azureSdkAccessor.DeleteWebAppAsync(subscriptionId, resourceGroupName, environment.AzureAppServiceName, accessToken));
            if (error == null)
            {
                // The publish profile id is dropped with the web app it belonged to.
                environment.AzureAppServiceName = null;
                environment.AzureAppServiceUrl = null;
                environment.AzureAppServicePublishProfileId = null;
            }
            yield return Finish(progress, step, error, LocalStringKey.Cleanup_DeleteAzureWebAppFailed, t);
        }

        // The plan goes last: Azure refuses to delete a plan that still hosts a web app.
        if (!string.IsNullOrWhiteSpace(environment.AzureAppServicePlanName))
        {
            var step = Step(progress, t.T(LocalStringKey.Cleanup_DeleteAzureAppServicePlanStep));
            yield return progress.WithProgress();
            var error = tokenError ?? await ProvisioningCloudCalls.TryAsync(() =>
                _azureSdkAccessor.DeleteAppServicePlanAsync(subscriptionId, resourceGroupName, environment.AzureAppServicePlanName, accessToken));
            if (error == null)
            {
                environment.AzureAppServicePlanName = null;
                environment.AzureAppServicePlanId = null;
                environment.AzureAppServicePlanSku = null;
            }
            yield return Finish(progress, step, error, LocalStringKey.Cleanup_DeleteAzureAppServicePlanFailed, t);
        }

        // The save runs even when deletions failed, so the fields cleared by successful deletions
        // are stored. No in-progress report comes before this step.
        var persistStep = Step(progress, t.T(LocalStringKey.Project_StepPersistEnvironmentConfig));
        var persistError = await ProvisioningCloudCalls.TryAsync(() => ProvisioningCloudCalls.SaveProjectAsync(_cloudServiceAccessor, project));
        yield return Finish(progress, persistStep, persistError, LocalStringKey.Project_FailedToPersistEnvironmentConfig, t);
    }

    /// <summary>
    /// Throws instead of returning an error, so that inside TryAsync a sign-in problem becomes the
    /// failing step's error. The fixed English text is used only when the accessor gives a blank
    /// token without an error message.
    /// </summary>
    private async Task<string> TokenAsync(EnvironmentProvisioningContext context)
    {
        var (token, error) = await _azureSdkAccessor.GenerateAccessTokenForTenant(context.UserId, context.ProvisioningInfo.AzureTenantId);
        if (!string.IsNullOrWhiteSpace(error) || string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException(error ?? "Azure authentication required.");
        return token;
    }

    /// <summary>
    /// Calls the ProjectManager method StoreProjectSecret in the cloud. Returns the new secret id
    /// only on a successful response, and null for a missing or failed one.
    /// </summary>
    private async Task<Guid?> StoreSecretAsync(ProjectFullDto project, string value, string name, string description)
    {
        var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<StoreProjectSecretResponseDto>(
            "ProjectManager",
            "StoreProjectSecret",
            new StoreProjectSecretRequestDto { ProjectId = project.Id, SecretValue = value, Name = name, Description = description });
        return result != null && result.Success ? result.SecretId : null;
    }

    /// <summary>
    /// The new step is added to the progress's step list, so the list builds up across the run,
    /// with every earlier step and its outcome.
    /// </summary>
    private static EnvironmentOperationStepDto Step(EnvironmentOperationProgressDto progress, string name)
    {
        var step = new EnvironmentOperationStepDto { StepName = name };
        progress.Steps.Add(step);
        return step;
    }

    /// <summary>
    /// The message goes both on the step and on the progress, and the returned progress is what the
    /// caller yields last before stopping.
    /// </summary>
    private static EnvironmentOperationProgressDto Fail(EnvironmentOperationProgressDto progress, EnvironmentOperationStepDto step, string message)
    {
        step.ErrorMessage = message;
        return progress.WithError(message);
    }

    /// <summary>
    /// Unlike Fail, this only marks the step done or failed and returns in-progress. The failedKey
    /// text is formatted with the error, so the run carries on to the next step.
    /// </summary>
    private static EnvironmentOperationProgressDto Finish(EnvironmentOperationProgressDto progress, EnvironmentOperationStepDto step, string? error, LocalStringKey failedKey, ILocalizer t)
    {
        if (error == null)
            step.IsCompleted = true;
        else
            step.ErrorMessage = string.Format(t.T(failedKey), error);
        return progress.WithProgress();
    }
}
