/*
 * Creates and deletes a project's environments and reports progress as a stream of progress
 * objects. CreateEnvironment loads the project and builds an environment definition from factory
 * defaults plus request overrides. It wraps that definition, with Azure and Supabase settings, in
 * a provisioning context and runs the provisioning engine once. Only after that does it yield a
 * single final result, and its finally block releases provisioning ownership through a cloud call.
 * DeleteEnvironment builds a similar context, forwards every deprovisioning update as it arrives,
 * then sends a scoped project update that marks the environment Deleted. It closes with one final
 * success or failure item. Each method keeps one mutable progress object in local state, and every
 * item it yields is a copy of that object.
 */
using Contracts.Dto;
using Contracts.Dto.Environments;
using Contracts.Dto.EnvironmentAssets;
using Contracts.Domain.Enums;
using Contracts.IRemote;
using System.Text.Json;
using IOPath = System.IO.Path;
using System.Security.Cryptography;
using System;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Serilog;
using Microsoft.Extensions.DependencyInjection;
using App.ServiceInvoker.Interfaces;
using App.Local.Services;
using App.Local.Services.Implementations;
using App.Local.IRemoteProjects;
using App.Local.GitAux;
using App.Local.Models.Changes;
using App.Local.GitSkeleton;
using App.Local.Models;
using App.Local.GitService;
using App.Local.FileMonitor;
using App.Local.Utilities.Http;
using App.Local.Utilities.Filesystem;
using App.Local.Utilities.Processes;
using App.Local.Utilities.Normalization;
using App.Local.Utilities.I18n;
using App.Local.Utilities.Security;
using App.Local.Engines.Deployment;
using App.Local.Engines.Promotion;
using App.Local.Services.Implementations.Container;
using App.Local.Utilities.Environment;
using App.Local.Services.Implementations.Database;
using BackupDataDeploymentScriptType = App.Local.Providers.Supabase.BackupDataDeploymentScriptType;
using App.Local.Utilities.Abstractions;
using App.Local.Providers.Azure;
using App.Local.Providers.Supabase;
using Microsoft.Extensions.Configuration;
using App.Local.AI.Providers;
using App.Local.Providers.Azure.Models;
using App.Local.Providers.Supabase.Models;
using App.Local.Utilities.Paths;
using App.Local.Services.Models;
using App.Local.SslCertificates;
using Contracts.Domain;
using DiffPlex;
using DiffPlex.DiffBuilder;
using Contracts.Dto.Services;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Engines.EnvironmentProvisioning.Steps;
using App.Local.Models.EnvironmentProvisioning;

namespace App.Local.Managers;

/// <summary>
/// Local implementation of the project manager service.
/// </summary>
public partial class LocalProjectManager : IManagerService
{
    /// <summary>
    /// Creates a new environment of a specified role (Prod, Preview or Dev).
    /// </summary>
    /// <param name="request">The request containing project ID, role and environment name.</param>
    /// <returns>An async enumerable of operation progress updates.</returns>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> CreateEnvironment(
        CreateEnvironmentRequestDto request)
    {
        // The single mutable accumulator for this call; the local functions below read and change
        // it, and callers only ever receive copies made by Snapshot.
        var progress = new EnvironmentOperationProgressDto
        {
            EnvironmentName = request.EnvironmentName,
            Steps = new List<EnvironmentOperationStepDto>()
        };

        // Builds new DTOs for the top level and for every step, so an item already yielded does
        // not change when Fail, Succeed or MergeProgress later alter the accumulator.
        EnvironmentOperationProgressDto Snapshot() => new EnvironmentOperationProgressDto
        {
            EnvironmentName = progress.EnvironmentName,
            SupabaseTokenExpired = progress.SupabaseTokenExpired,
            SupabaseOrganizationAccessRequired = progress.SupabaseOrganizationAccessRequired,
            SupabaseOperationForbidden = progress.SupabaseOperationForbidden,
            AzureReauthRequired = progress.AzureReauthRequired,
            Completed = progress.Completed,
            Success = progress.Success,
            ErrorMessage = progress.ErrorMessage,
            Steps = progress.Steps.Select(step => new EnvironmentOperationStepDto
            {
                StepName = step.StepName,
                IsCompleted = step.IsCompleted,
                ErrorMessage = step.ErrorMessage
            }).ToList()
        };

        // Marks the run finished and failed and returns a copy; the message replaces any error
        // text stored earlier.
        EnvironmentOperationProgressDto Fail(string message)
        {
            progress.Completed = true;
            progress.Success = false;
            progress.ErrorMessage = message;
            return Snapshot();
        }

        // Marks the run finished and successful, and clears any error message set earlier so the
        // final copy carries none.
        EnvironmentOperationProgressDto Succeed()
        {
            progress.Completed = true;
            progress.Success = true;
            progress.ErrorMessage = null;
            return Snapshot();
        }

        // The four auth flags are combined with OR, so once a source reports one as true it stays
        // true; merging a later false never clears it.
        void MergeProgress(EnvironmentOperationProgressDto engineProgress)
        {
            progress.AzureReauthRequired |= engineProgress.AzureReauthRequired;
            progress.SupabaseTokenExpired |= engineProgress.SupabaseTokenExpired;
            progress.SupabaseOrganizationAccessRequired |= engineProgress.SupabaseOrganizationAccessRequired;
            progress.SupabaseOperationForbidden |= engineProgress.SupabaseOperationForbidden;
            // A report without steps still contributes its flags; only the step merge is skipped.
            if (engineProgress.Steps is null)
            {
                return;
            }

            foreach (var step in engineProgress.Steps)
            {
                // Steps are matched by name ignoring case, so "Create Database" and "create
                // database" update the same entry; DeleteEnvironment's merge compares names
                // case-sensitively instead.
                var existing = progress.Steps.FirstOrDefault(current =>
                    string.Equals(current.StepName, step.StepName, StringComparison.OrdinalIgnoreCase));

                if (existing is null)
                {
                    progress.Steps.Add(new EnvironmentOperationStepDto
                    {
                        StepName = step.StepName,
                        IsCompleted = step.IsCompleted,
                        ErrorMessage = step.ErrorMessage
                    });
                }
                else
                {
                    // The latest report wins for a known step, even if it sets IsCompleted back to
                    // false or clears an earlier error.
                    existing.IsCompleted = step.IsCompleted;
                    existing.ErrorMessage = step.ErrorMessage;
                }
            }
        }

        // Stays null when the engine reports a run that has not completed; the final yield then
        // falls back to a plain snapshot with Completed false.
        EnvironmentOperationProgressDto? outcome = null;
        // Declared outside the try so the catch can cancel it and the finally can read its
        // OperationId and dispose it.
        EnvironmentProvisioningContext? provisioningContext = null;
        try
        {
            // Any exception from here to the end of the try block is turned into Fail with the
            // exception's message.
            var project = await BuildLocalProjectFullDtoAsync(request.ProjectId);
            // Found by name ignoring case; for a new environment it is usually null, and the
            // Supabase ref and location then come from the project-level resources.
            var liveEnvironment = project.Environments?.FirstOrDefault(environment =>
                string.Equals(environment.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
            // Missing schedule or configuration is replaced by default instances, so the factory
            // always receives non-null values.
            var liveSchedule = project.UpdateSchedule ?? new ProjectUpdateScheduleDto();
            var liveConfiguration = project.SolutionConfiguration ?? new ProjectSolutionConfigurationDto();

            // Project values take precedence over request values: the name falls back from project
            // to local database record to request.ProjectName, and the plan label and constraint
            // fall back to the request's values.
            var definition = ProjectAlphaV2DefaultsFactory.CreateEnvironmentDefinition(
                project.Id ?? request.ProjectId,
                project.Name ?? _localProjectsDb.FindFirst(request.ProjectId)?.Name ?? request.ProjectName,
                request.EnvironmentName,
                request.Role,
                ProjectAlphaV2DefaultsFactory.CreateTierProfile(
                    request.Role,
                    project.SubscriptionPlanLabel ?? request.SubscriptionPlanLabel,
                    project.ResourceConstraint ?? request.ResourceConstraint,
                    liveConfiguration),
                liveSchedule);
            // Each request override applies only when non-null; a null keeps the default the
            // factory chose.
            definition.ProductImageBuild.BuildLane = request.ProductImageBuildLane ?? definition.ProductImageBuild.BuildLane;
            definition.ProductImageBuild.PublicationPolicy = request.ProductImagePublicationPolicy ?? definition.ProductImageBuild.PublicationPolicy;
            definition.DataHandlingPolicy = request.DataHandlingPolicy ?? definition.DataHandlingPolicy;
            definition.TenantMode = request.TenantMode ?? definition.TenantMode;

            // Transport settings supply the Supabase token, organization and database password,
            // and the SMTP settings fill the mail options below; both are awaited one after the
            // other.
            var transportSettings = await _remote.GetSupabaseTransportSettingsAsync();
            var smtpSettings = await _remote.GetSupabaseSmtpSettingsAsync();
            // The colon-style key is tried first, then the environment-style key, each trimmed; a
            // value that is only whitespace trims to an empty string and ends the chain, just as
            // if neither key were set.
            var azureSubscriptionId = _configuration?["Azure:SubscriptionId"]?.Trim()
                ?? _configuration?["AZURE_SUBSCRIPTION_ID"]?.Trim()
                ?? string.Empty;

            // The environment key is trimmed and lower-cased, so " Preview " becomes "preview";
            // the repo name falls back to request.ProjectName when the project has no repos.
            provisioningContext = new EnvironmentProvisioningContext(
                request.EnvironmentName.Trim().ToLowerInvariant(),
                project.Repos?.FirstOrDefault()?.WebRepoName ?? request.ProjectName,
                project,
                definition,
                project.AzureResources,
                ProjectAlphaV2DefaultsFactory.CreateInitialAsset(definition),
                new EnvironmentProvisioningOptions
                {
                    AzureSubscriptionId = azureSubscriptionId,
                    AzureLocation = project.AzureResources?.Location,
                    AzureResourceGroupName = project.AzureResources?.ResourceGroupName,
                    AzureContainerAppName = project.AzureResources?.ContainerAppName,
                    SupabaseAccessToken = transportSettings.AccessToken,
                    SupabaseOrganizationId = transportSettings.OrganizationId,
                    SupabaseProjectRef = liveEnvironment?.SupabaseProjectRef ?? project.SupabaseResources?.ProjectRef,
                    SupabaseLocation = liveEnvironment?.SupabaseLocation ?? project.SupabaseResources?.Location,
                    SupabaseDatabasePassword = transportSettings.DatabasePassword,
                    SupabaseSmtpHost = smtpSettings.Host,
                    SupabaseSmtpPort = smtpSettings.Port,
                    SupabaseSmtpUsername = smtpSettings.Username,
                    SupabaseSmtpPassword = smtpSettings.Password,
                    SupabaseSmtpAdminEmail = smtpSettings.AdminEmail,
                    SupabaseSmtpSenderName = smtpSettings.SenderName
                });
            // A new engine instance is created for every call.
            var engine = _environmentProvisioningEngineFactory();
            // A default token is passed, so this call cannot be cancelled through this parameter.
            var engineProgress = EnvironmentOperationProgressDto.FromProvisioningProgress(
                await engine.ProvisionAsync(provisioningContext, cancellationToken: default));
            MergeProgress(engineProgress);

            // Three cases: completed and successful, completed and failed, or not completed, which
            // leaves outcome null.
            if (engineProgress.Completed && engineProgress.Success)
            {
                outcome = Succeed();
            }
            else if (engineProgress.Completed && !engineProgress.Success)
            {
                // The engine's own message is preferred; the localized text is used only when the
                // engine gives none.
                outcome = Fail(engineProgress.ErrorMessage ?? _localizer.Translate("error.provisioningFailed"));
            }
        }
        catch (Exception ex)
        {
            // Signals cancellation through the context's token source, if a context was created,
            // before the failure is recorded.
            provisioningContext?.CancellationTokenSource.Cancel();
            outcome = Fail(ex.Message);
        }
        finally
        {
            // Runs on success, failure or exception; OperationId is read before Dispose, and a
            // null id, meaning no context was created, makes the release do nothing.
            await CompleteProvisioningOwnershipAsync(request, provisioningContext?.OperationId);
            provisioningContext?.Dispose();
        }

        // This is the only yield, so a consumer receives nothing until provisioning and ownership
        // release have both finished.
        yield return outcome ?? Snapshot();
    }

    /// <summary>
    /// Asks the cloud "ProjectManager" service to end the provisioning operation identified by the
    /// project, the trimmed environment name and the operation id.
    /// </summary>
    private async Task CompleteProvisioningOwnershipAsync(
        CreateEnvironmentRequestDto request,
        Guid? operationId)
    {
        // With no operation id there is nothing to release.
        if (operationId is null)
        {
            return;
        }

        // Every exception is caught here, so the release cannot throw out of CreateEnvironment's
        // finally block and replace the outcome already computed.
        try
        {
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "ProjectManager",
                "EndVersionEnvironmentProvisioningAsync",
                new EndVersionEnvironmentProvisioningRequestDto
                {
                    ProjectId = request.ProjectId,
                    EnvironmentName = request.EnvironmentName.Trim(),
                    OperationId = operationId.Value
                },
                false,
                true);
        }
        catch
        {
            // The failure is only logged, and only the project id is included; the caller's result
            // is not changed.
            Log.Warning(
                "Provisioning ownership could not be released for project {ProjectId}. Recover setup after confirming the operation has stopped.",
                request.ProjectId);
        }
    }

    /// <summary>
    /// Deletes an existing environment of a Project.
    /// </summary>
    /// <param name="request">The request containing project ID and environment name.</param>
    /// <returns>An async enumerable of operation progress updates.</returns>
    public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeleteEnvironment(
        DeleteEnvironmentRequestDto request)
    {
        // Records the project id and environment name before any work starts.
        _logger.LogInformation($"DeleteEnvironment called for Project '{request.ProjectId}', Env '{request.EnvironmentName}'");

        // Mutable accumulator for this call; every item yielded is a copy of it.
        var envprogress = new EnvironmentOperationProgressDto
        {
            EnvironmentName = request.EnvironmentName,
            Steps = new List<EnvironmentOperationStepDto>()
        };

        // Shared by the local iterator, which passes it to the engine, and by the finally block,
        // which cancels and disposes it.
        EnvironmentProvisioningContext? deprovisionContext = null;
        // These two are set by setup, by the iterator and by the configuration update, and they
        // alone decide whether the final item is a success or a failure.
        var encounteredError = false;
        string? lastError = null;

        // Copies flags and steps into new objects so items already yielded are not altered later.
        EnvironmentOperationProgressDto Snapshot() => new EnvironmentOperationProgressDto
        {
            EnvironmentName = envprogress.EnvironmentName,
            SupabaseTokenExpired = envprogress.SupabaseTokenExpired,
            SupabaseOrganizationAccessRequired = envprogress.SupabaseOrganizationAccessRequired,
            SupabaseOperationForbidden = envprogress.SupabaseOperationForbidden,
            AzureReauthRequired = envprogress.AzureReauthRequired,
            Completed = envprogress.Completed,
            Success = envprogress.Success,
            ErrorMessage = envprogress.ErrorMessage,
            Steps = envprogress.Steps.Select(step => new EnvironmentOperationStepDto
            {
                StepName = step.StepName,
                IsCompleted = step.IsCompleted,
                ErrorMessage = step.ErrorMessage
            }).ToList()
        };

        // Sets the terminal failed state; the message passed in replaces any earlier error text.
        EnvironmentOperationProgressDto Fail(string message)
        {
            envprogress.Completed = true;
            envprogress.Success = false;
            envprogress.ErrorMessage = message;
            return Snapshot();
        }

        // Sets the terminal success state and clears any error text recorded by earlier failures.
        EnvironmentOperationProgressDto Succeed()
        {
            envprogress.Completed = true;
            envprogress.Success = true;
            envprogress.ErrorMessage = null;
            return Snapshot();
        }

        // Incoming steps are matched by exact, case-sensitive name, so "Delete App" and "delete
        // app" become two entries; a null list is ignored and a null Steps list is recreated
        // first.
        void MergeSteps(IEnumerable<EnvironmentOperationStepDto>? incomingSteps)
        {
            if (incomingSteps is null)
            {
                return;
            }

            envprogress.Steps ??= new List<EnvironmentOperationStepDto>();
            foreach (var step in incomingSteps)
            {
                var existingStep = envprogress.Steps.FirstOrDefault(s =>
                    string.Equals(s.StepName, step.StepName, StringComparison.Ordinal));

                if (existingStep is null)
                {
                    envprogress.Steps.Add(new EnvironmentOperationStepDto
                    {
                        StepName = step.StepName,
                        IsCompleted = step.IsCompleted,
                        ErrorMessage = step.ErrorMessage
                    });
                }
                else
                {
                    existingStep.IsCompleted = step.IsCompleted;
                    existingStep.ErrorMessage = step.ErrorMessage;
                }
            }
        }

        // Wraps the engine's update stream: for each update it records errors, merges state, and
        // yields a copy of the combined progress.
        async IAsyncEnumerable<EnvironmentOperationProgressDto> RunDeprovisioningAsync(IEnvironmentProvisioningEngine engine)
        {
            await foreach (var engineProgress in engine.DeprovisionAsync(deprovisionContext!))
            {
                // A step counts as failed only when it is not completed and has non-blank error
                // text, but lastError takes the last step with any non-blank error, which may be a
                // completed step.
                if (engineProgress.Steps?.Any(step => !step.IsCompleted && !string.IsNullOrWhiteSpace(step.ErrorMessage)) == true)
                {
                    encounteredError = true;
                    lastError = engineProgress.Steps.LastOrDefault(step => !string.IsNullOrWhiteSpace(step.ErrorMessage))?.ErrorMessage
                        ?? lastError;
                }

                // For an engine-level failure the engine's message is preferred, then the last
                // step error, then whatever error was already recorded.
                if (engineProgress.Completed && !engineProgress.Success)
                {
                    encounteredError = true;
                    lastError = engineProgress.ErrorMessage
                        ?? engineProgress.Steps?.LastOrDefault(step => !string.IsNullOrWhiteSpace(step.ErrorMessage))?.ErrorMessage
                        ?? lastError;
                }

                // Only the three Supabase flags are combined with OR here; nothing sets
                // AzureReauthRequired during deletion.
                envprogress.SupabaseTokenExpired |= engineProgress.SupabaseTokenExpired;
                envprogress.SupabaseOrganizationAccessRequired |= engineProgress.SupabaseOrganizationAccessRequired;
                envprogress.SupabaseOperationForbidden |= engineProgress.SupabaseOperationForbidden;

                MergeSteps(engineProgress.Steps);

                // Yielded after the merge, so each item shows the combined state of every update
                // so far.
                yield return Snapshot();

                // The failing update is yielded first and the stream ends right after it, so the
                // consumer still sees which step failed.
                if (engineProgress.Completed && !engineProgress.Success)
                {
                    yield break;
                }
            }
        }

        // Stays null when setup throws; the deprovisioning and the configuration update are then
        // both skipped, and only the final failure is yielded.
        IEnvironmentProvisioningEngine? deprovisionEngine = null;
        try
        {
            // This inner try catches setup errors so they are recorded instead of ending the
            // stream; it contains no yield.
            try
            {
                var project = await BuildLocalProjectFullDtoAsync(request.ProjectId);
                var liveEnvironment = project.Environments?.FirstOrDefault(environment =>
                    string.Equals(environment.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
                var defaultSchedule = new ProjectUpdateScheduleDto();
                var liveConfiguration = project.SolutionConfiguration ?? new ProjectSolutionConfigurationDto();
                // The role comes from the live environment if there is one; otherwise it is
                // inferred from the trimmed, lower-cased name, so "preview" gives Preview, "dev"
                // gives Dev, and anything else, such as "staging", gives Prod. The same expression
                // feeds the tier profile so the two agree.
                var definition = ProjectAlphaV2DefaultsFactory.CreateEnvironmentDefinition(
                    project.Id ?? request.ProjectId,
                    project.Name ?? _localProjectsDb.FindFirst(request.ProjectId)?.Name ?? request.ProjectId.ToString(),
                    request.EnvironmentName,
                    liveEnvironment?.Role ?? (request.EnvironmentName.Trim().ToLowerInvariant() switch
                    {
                        "preview" => EnvironmentRole.Preview,
                        "dev" => EnvironmentRole.Dev,
                        _ => EnvironmentRole.Prod
                    }),
                    ProjectAlphaV2DefaultsFactory.CreateTierProfile(
                        liveEnvironment?.Role ?? (request.EnvironmentName.Trim().ToLowerInvariant() switch
                        {
                            "preview" => EnvironmentRole.Preview,
                            "dev" => EnvironmentRole.Dev,
                            _ => EnvironmentRole.Prod
                        }),
                        project.SubscriptionPlanLabel,
                        project.ResourceConstraint,
                        liveConfiguration),
                    project.UpdateSchedule ?? defaultSchedule);

                // This is the project-level Supabase ref, not the environment's own ref, and it is
                // what the engine is given below.
                var liveRef = project.SupabaseResources?.ProjectRef;

                var transportSettings = await _remote.GetSupabaseTransportSettingsAsync();
                Contracts.Dto.Services.SupabaseProjectResourcesDto? bootstrapResources = null;
                // Bootstrap resources are built only when the environment exists, has no Supabase
                // ref of its own, and the project has one.
                if (liveEnvironment is not null
                    && string.IsNullOrWhiteSpace(liveEnvironment.SupabaseProjectRef)
                    && project.SupabaseResources is not null
                    && !string.IsNullOrWhiteSpace(project.SupabaseResources.ProjectRef))
                {
                    // The configured environment with the same role supplies each field, and any
                    // field it lacks falls back on its own to the project-level value.
                    var bootstrapEnvironment = liveConfiguration.Environments.FirstOrDefault(environment =>
                        environment.Role == definition.EnvironmentRole);
                    bootstrapResources = new SupabaseProjectResourcesDto
                    {
                        ProjectRef = bootstrapEnvironment?.SupabaseProjectRef ?? project.SupabaseResources.ProjectRef,
                        Url = bootstrapEnvironment?.SupabaseUrl ?? project.SupabaseResources.Url,
                        AnonKey = bootstrapEnvironment?.SupabaseAnonKey ?? project.SupabaseResources.AnonKey,
                        SecretKey = bootstrapEnvironment?.SupabaseSecretKey ?? project.SupabaseResources.SecretKey
                    };
                    // When no URL is known but a project ref is, the URL is built from the ref.
                    if (string.IsNullOrWhiteSpace(bootstrapResources.Url) && !string.IsNullOrWhiteSpace(bootstrapResources.ProjectRef))
                    {
                        bootstrapResources.Url = $"https://{bootstrapResources.ProjectRef}.supabase.co";
                    }
                }

                // Mirrors the provisioning context, but uses the project-level Supabase ref and
                // location, omits the SMTP settings and adds the bootstrap resources.
                deprovisionContext = new EnvironmentProvisioningContext(
                    request.EnvironmentName.Trim().ToLowerInvariant(),
                    project.Repos?.FirstOrDefault()?.WebRepoName ?? request.ProjectId.ToString(),
                    project,
                    definition,
                    project.AzureResources,
                    ProjectAlphaV2DefaultsFactory.CreateInitialAsset(definition),
                    new EnvironmentProvisioningOptions
                    {
                        AzureSubscriptionId = _configuration?["Azure:SubscriptionId"]?.Trim()
                            ?? _configuration?["AZURE_SUBSCRIPTION_ID"]?.Trim()
                            ?? string.Empty,
                        AzureLocation = project.AzureResources?.Location,
                        AzureResourceGroupName = project.AzureResources?.ResourceGroupName,
                        AzureContainerAppName = project.AzureResources?.ContainerAppName,
                        SupabaseAccessToken = transportSettings.AccessToken,
                        SupabaseOrganizationId = transportSettings.OrganizationId,
                        SupabaseProjectRef = liveRef,
                        SupabaseLocation = project.SupabaseResources?.Location,
                        SupabaseDatabasePassword = transportSettings.DatabasePassword,
                        BootstrapSupabaseResources = bootstrapResources
                    });

                // Obtained last, so it is non-null only if every earlier setup step succeeded.
                deprovisionEngine = _environmentDeprovisioningEngineFactory();
            }
            catch (Exception ex)
            {
                // The error is only recorded here; nothing is yielded until the final item.
                encounteredError = true;
                lastError = ex.Message;
                envprogress.ErrorMessage = lastError;
            }

            if (deprovisionEngine is not null)
            {
                // Set only when the stream throws; a failure the engine reports in an update does
                // not set it, so the configuration update still runs after such a failure.
                var enumerationFailed = false;
                // await using disposes the enumerator whether the loop ends normally, after an
                // exception, or because the consumer stops early.
                await using (var updates = RunDeprovisioningAsync(deprovisionEngine).GetAsyncEnumerator())
                {
                    while (true)
                    {
                        bool hasNext;
                        // MoveNextAsync is wrapped on its own because C# forbids a yield return
                        // inside a try block that has a catch; an exception here ends the loop
                        // instead of leaving the method.
                        try
                        {
                            hasNext = await updates.MoveNextAsync();
                        }
                        catch (Exception ex)
                        {
                            encounteredError = true;
                            lastError = ex.Message;
                            envprogress.ErrorMessage = lastError;
                            enumerationFailed = true;
                            hasNext = false;
                        }

                        if (!hasNext)
                        {
                            break;
                        }

                        // Items from the iterator are already snapshots and are forwarded
                        // unchanged.
                        yield return updates.Current;
                    }
                }

                if (!enumerationFailed)
                {
                    try
                    {
                        // Scoped project load/save: update only the deleted environment in configuration.
                        var environmentData = await _remote.GetEnvironmentsContentAsync(request.ProjectId);
                        // Matched by exact, case-sensitive name, unlike the earlier lookups; with
                        // no match the update is still sent, with an empty environment list.
                        var env = environmentData?.FirstOrDefault(e => e.Name == request.EnvironmentName);

                        // Carries only the project id and this one environment; the copied entry
                        // keeps its stored fields but takes LifecycleState Deleted and the current
                        // UTC time as LastUpdated.
                        var @scoped = new ProjectFullDto { Id = request.ProjectId, Environments = new() };
                        if (env is not null)
                        {
                            @scoped.Environments.Add(new ProjectEnvironmentDto
                            {
                                Name = env.Name,
                                Role = env.Role,
                                LifecycleState = EnvironmentLifecycleState.Deleted,
                                Branch = env.Branch,
                                DbBranch = env.DbBranch,
                                WebEndpoint = env.WebEndpoint,
                                ApiEndpoint = env.ApiEndpoint,
                                LastUpdated = DateTime.UtcNow,
                                Strategy = env.Strategy,
                                LastSupabaseAssetId = env.LastSupabaseAssetId,
                                LastAppAssetTag = env.LastAppAssetTag,
                                LastApplicationAssetUri = env.LastApplicationAssetUri,
                                LastAppAssetRef = env.LastAppAssetRef,
                                LastAiCatalog = env.LastAiCatalog,
                                EnvironmentV2 = env.EnvironmentV2
                            });
                        }
                        // The outcome of this update feeds the final result even when
                        // deprovisioning itself reported no errors.
                        var deleteResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                            "ProjectManager",
                            "UpdateProjectInfo",
                            @scoped,
                            false,
                            false);
                        // When the result gives no Error text, the previously recorded error is
                        // kept.
                        if (!deleteResult.Success)
                        {
                            encounteredError = true;
                            lastError = deleteResult.Error ?? lastError;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception here is recorded and the method continues to the final
                        // yield.
                        encounteredError = true;
                        lastError = ex.Message;
                        envprogress.ErrorMessage = lastError;
                    }
                }
            }
        }
        finally
        {
            // Runs even when the consumer stops early; cancels and disposes whatever context setup
            // managed to create.
            deprovisionContext?.CancellationTokenSource.Cancel();
            deprovisionContext?.Dispose();
        }

        // Any error recorded anywhere gives a failure carrying the last error, or the localized
        // fallback when none was recorded; otherwise the final item is a success.
        yield return encounteredError
            ? Fail(lastError ?? _localizer.Translate("error.environmentDeletionCompletedWithErrors"))
            : Succeed();
    }
}
