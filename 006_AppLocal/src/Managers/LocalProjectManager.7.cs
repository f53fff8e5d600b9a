/*
 * Deletes one project environment and reports progress as an async stream of snapshots. A
 * preflight step checks the provisioning info, the project, the environment and deletion blockers;
 * version-flow projects then mark the environment as Deleting in the cloud. Provider resources
 * (ZensaVexCloud or Azure) are deprovisioned, then Supabase resources. Local functions share the
 * captured envprogress, encounteredError, lastError and deprovisionContext. The environment is
 * removed and persisted only once all its resource identifiers are empty, after which Azure
 * resource-group cleanup may run before a final completion or failure snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Engines.EnvironmentProvisioning;
using App.Local.Models.EnvironmentProvisioning;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Managers
{
    public partial class LocalProjectManager : IManagerService
    {
        /// <summary>
        /// Each early exit in this method yields a Fail snapshot before yield break, and a full run
        /// ends with a Complete snapshot. Callers can therefore take the last item as the outcome:
        /// ErrorMessage set and IsCompleted false, or IsCompleted true.
        /// </summary>
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeleteEnvironmentAsync(DeleteEnvironmentRequestDto request)
        {
            ILocalizer localizer = await _localizerFactory.CreateAsync();
            EnvironmentOperationProgressDto envprogress = new EnvironmentOperationProgressDto { Steps = new List<EnvironmentOperationStepDto>() };
            bool encounteredError = false;
            string? lastError = null;
            // It is assigned before any RunDeprovisionAsync call. RunDeprovisionAsync reads the
            // captured variable only when it is enumerated, so replacing it after the provider run
            // changes what the Supabase engine receives.
            EnvironmentProvisioningContext deprovisionContext = null!;

            // It copies every step into new objects, so steps changed after a yield, such as
            // preflightStep gaining an error, do not alter snapshots the consumer already holds.
            EnvironmentOperationProgressDto Snapshot()
            {
                return new EnvironmentOperationProgressDto
                {
                    EnvironmentName = envprogress.EnvironmentName,
                    Steps = envprogress.Steps.Select(s => new EnvironmentOperationStepDto { StepName = s.StepName, IsCompleted = s.IsCompleted, ErrorMessage = s.ErrorMessage }).ToList(),
                    ErrorMessage = envprogress.ErrorMessage,
                    IsCompleted = envprogress.IsCompleted,
                    SupabaseTokenExpired = envprogress.SupabaseTokenExpired,
                    SupabaseOrganizationAccessRequired = envprogress.SupabaseOrganizationAccessRequired,
                    AzureReauthRequired = envprogress.AzureReauthRequired
                };
            }

            // Only ErrorMessage is set; IsCompleted stays false, and any reauth flags already set
            // are carried into the failure snapshot.
            EnvironmentOperationProgressDto Fail(string? message)
            {
                envprogress.ErrorMessage = message;
                return Snapshot();
            }

            EnvironmentOperationProgressDto Complete()
            {
                envprogress.IsCompleted = true;
                return Snapshot();
            }

            // Engine progress items pass through unchanged rather than as copies of envprogress.
            // If an item has a step that is not completed and has a message, the error flag is
            // set; for example, steps [A done, B pending "timeout"] set lastError to "timeout".
            // The flag is never cleared here, so a failure stays recorded even if later items look
            // clean.
            async IAsyncEnumerable<EnvironmentOperationProgressDto> RunDeprovisionAsync(IEnvironmentProvisioningEngine engine)
            {
                await foreach (EnvironmentOperationProgressDto progress in engine.DeprovisionAsync(deprovisionContext))
                {
                    EnvironmentOperationStepDto? failedStep = progress.Steps?.LastOrDefault(s => !s.IsCompleted && !string.IsNullOrWhiteSpace(s.ErrorMessage));
                    if (failedStep != null)
                    {
                        encounteredError = true;
                        lastError = failedStep.ErrorMessage;
                    }

                    yield return progress;
                }
            }

            // Provisioning info is fetched before any step is shown; a null result is reported
            // through the preflight step below.
            ProjectProvisioningInfoDto provisioningInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
                "ProjectManager",
                "GetProjectProvisioningInfoAsync",
                new ProjectIdDto { ProjectId = request.ProjectId },
                false,
                false);

            EnvironmentOperationStepDto preflightStep = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepPreflightChecks),
                IsCompleted = false
            };
            envprogress.EnvironmentName = request.EnvironmentName;
            envprogress.Steps.Add(preflightStep);
            // The first item shows the preflight step as pending, before any lookup can fail.
            yield return Snapshot();

            if (provisioningInfo == null)
            {
                // The snapshot shows the error on the step itself. Fail then repeats the same text
                // as the top-level message.
                preflightStep.ErrorMessage = localizer.T(LocalStringKey.Common_ProjectProvisioningInfoNotFound);
                yield return Snapshot();
                yield return Fail(preflightStep.ErrorMessage);
                yield break;
            }

            // Exceptions from the lookup become a formatted message, so the stream reports the
            // failure instead of throwing.
            ProjectFullDto? preflightProject = null;
            string? preflightError = null;
            try
            {
                preflightProject = await GetProjectByIdAsync(request.ProjectId);
            }
            catch (Exception ex)
            {
                preflightError = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(preflightError) || preflightProject == null)
            {
                preflightStep.ErrorMessage = preflightError ?? localizer.T(LocalStringKey.Common_ProjectNotFound);
                yield return Snapshot();
                yield return Fail(preflightStep.ErrorMessage);
                yield break;
            }

            // Names match case-insensitively and the first match wins, so a request for "prod"
            // finds an environment named "Prod".
            ProjectEnvironmentDto? preflightEnvironment = preflightProject.Environments.FirstOrDefault(e => string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
            if (preflightEnvironment == null)
            {
                preflightStep.ErrorMessage = string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFoundInProjectNamed), request.EnvironmentName, preflightProject.Name);
                yield return Snapshot();
                yield return Fail(preflightStep.ErrorMessage);
                yield break;
            }

            DeleteEnvironmentPreflightResultDto preflight = await _environmentDeletePreflightEngine.RunAsync(
                _userContextService.UserId.Value,
                provisioningInfo,
                preflightProject,
                preflightEnvironment);

            if (!preflight.CanDelete)
            {
                // Several blockers can set several flags. A reason not listed here sets no flag
                // but can still supply the message below.
                foreach (DeleteEnvironmentBlockerDto blocker in preflight.Blockers)
                {
                    switch (blocker.Reason)
                    {
                        case DeleteEnvironmentBlockerReason.SupabaseTokenMissing:
                        case DeleteEnvironmentBlockerReason.SupabaseTokenExpired:
                            envprogress.SupabaseTokenExpired = true;
                            break;
                        case DeleteEnvironmentBlockerReason.SupabaseOrganizationAccessRequired:
                            envprogress.SupabaseOrganizationAccessRequired = true;
                            break;
                        case DeleteEnvironmentBlockerReason.AzureTokenMissing:
                        case DeleteEnvironmentBlockerReason.AzureTokenExpired:
                        case DeleteEnvironmentBlockerReason.AzureSubscriptionAccessRequired:
                            envprogress.AzureReauthRequired = true;
                            break;
                    }
                }

                // The first blocker's message comes first, then the preflight's overall message,
                // then a generic localized error.
                preflightStep.ErrorMessage = preflight.Blockers.FirstOrDefault()?.Message
                    ?? preflight.Message
                    ?? localizer.T(LocalStringKey.Project_EnvironmentDeletionEncounteredError);
                yield return Snapshot();
                yield return Fail(preflightStep.ErrorMessage);
                yield break;
            }

            preflightStep.IsCompleted = true;
            yield return Snapshot();

            // The project is loaded again after preflight, and the deletion works on this copy.
            // Lookup errors here fail the stream without marking a step.
            ProjectFullDto? project;
            string? loadError = null;
            try
            {
                project = await GetProjectByIdAsync(request.ProjectId);
            }
            catch (Exception ex)
            {
                loadError = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), ex.Message);
                project = null;
            }

            if (!string.IsNullOrWhiteSpace(loadError))
            {
                yield return Fail(loadError);
                yield break;
            }

            if (project == null)
            {
                yield return Fail(localizer.T(LocalStringKey.Common_ProjectNotFound));
                yield break;
            }

            ProjectEnvironmentDto? environment = project.Environments.FirstOrDefault(e => string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
            if (environment == null)
            {
                yield return Fail(string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFoundInProjectNamed), request.EnvironmentName, project.Name));
                yield break;
            }

            // IsMainDevelopment is evaluated before the lifecycle state changes. The Deleting
            // state is then sent through UpdateProjectInfo, scoped to this environment.
            if (project.UseVersionFlow.GetValueOrDefault())
            {
                bool isMainDevelopment = IsMainDevelopment(project, environment);
                environment.LifecycleState = EnvironmentLifecycleState.Deleting;

                OperationResultDto beginResult = await ProjectUpdateScope.ForEnvironmentAsync<OperationResultDto>(
                    project,
                    environment.Name,
                    updatedProject => _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", updatedProject, false, false));

                // A null result counts as failure; the stream stops before any resources are
                // touched.
                if (beginResult?.Success != true)
                {
                    yield return Fail(beginResult?.Message ?? "Unable to begin environment deletion.");
                    yield break;
                }

                // Local development backing values are cleared only after the cloud has accepted
                // the Deleting state.
                if (isMainDevelopment)
                {
                    ConfigEngine.ClearDevelopmentBackingValues(ProjectPathHelper.GetProjectRoot(project.Name));
                }
            }

            // The flags are reset so the checks below reflect only the deprovisioning runs.
            encounteredError = false;
            lastError = null;
            // A project without a provider value is treated as the enum default, which takes the
            // Azure branch unless that default is ZensaVexCloud.
            DeploymentProviderType provider = project.DeploymentProvider.GetValueOrDefault();
            deprovisionContext = new EnvironmentProvisioningContext
            {
                UserId = _userContextService.UserId.Value,
                Request = new CreateEnvironmentRequestDto { ProjectId = request.ProjectId, EnvironmentName = request.EnvironmentName },
                ProvisioningInfo = provisioningInfo,
                Project = project,
                Environment = environment
            };

            // The ZensaVexCloud engine runs only when a machine id, a firewall id or a nonzero SSH
            // key id is recorded; otherwise this branch yields nothing. The Azure engine always
            // runs.
            if (provider == DeploymentProviderType.ZensaVexCloud)
            {
                if (!string.IsNullOrWhiteSpace(environment.ZensaVexCloudMachineId)
                    || !string.IsNullOrWhiteSpace(environment.ZensaVexCloudFirewallId)
                    || environment.ZensaVexCloudSshKeyId != 0L)
                {
                    await foreach (EnvironmentOperationProgressDto item in RunDeprovisionAsync(_zensaVexCloudProvisioningEngine))
                    {
                        yield return item;
                    }
                }
            }
            else
            {
                await foreach (EnvironmentOperationProgressDto item in RunDeprovisionAsync(_azureEnvironmentProvisioningEngine))
                {
                    yield return item;
                }
            }

            // The project is reloaded only when provider deprovisioning reported no error, so the
            // Supabase run sees any changes that run made. After a provider error, Supabase runs
            // with the earlier context.
            if (!encounteredError)
            {
                string? reloadError = null;
                try
                {
                    project = await GetProjectByIdAsync(request.ProjectId);
                    environment = project.Environments.FirstOrDefault(e => string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
                    if (environment == null)
                    {
                        reloadError = string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFoundInProjectNamed), request.EnvironmentName, project.Name);
                    }
                    else
                    {
                        deprovisionContext = new EnvironmentProvisioningContext
                        {
                            UserId = _userContextService.UserId.Value,
                            Request = new CreateEnvironmentRequestDto { ProjectId = request.ProjectId, EnvironmentName = request.EnvironmentName },
                            ProvisioningInfo = provisioningInfo,
                            Project = project,
                            Environment = environment
                        };
                    }
                }
                catch (Exception ex)
                {
                    reloadError = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), ex.Message);
                }

                if (!string.IsNullOrWhiteSpace(reloadError))
                {
                    yield return Fail(reloadError);
                    yield break;
                }
            }

            // Supabase deprovisioning runs even after a provider error. Its own failures are
            // combined into the same flag, and lastError keeps the latest message.
            await foreach (EnvironmentOperationProgressDto item in RunDeprovisionAsync(_supabaseEnvironmentProvisioningEngine))
            {
                yield return item;
            }

            if (encounteredError)
            {
                yield return Fail(lastError ?? localizer.T(LocalStringKey.Project_EnvironmentDeletionEncounteredError));
                yield break;
            }

            // A fresh copy is needed to see which resource identifiers the deprovisioning runs
            // cleared.
            string? refreshError = null;
            try
            {
                project = await GetProjectByIdAsync(request.ProjectId);
                environment = project.Environments.FirstOrDefault(e => string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                refreshError = string.Format(localizer.T(LocalStringKey.Project_ProjectNotFoundWithError), ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(refreshError))
            {
                yield return Fail(refreshError);
                yield break;
            }

            if (environment == null)
            {
                yield return Fail(string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFoundInProjectNamed), request.EnvironmentName, project.Name));
                yield break;
            }

            // The environment is removed only when every listed identifier is blank, zero or
            // Guid.Empty. If any remains, the environment stays in the project and nothing is
            // persisted.
            if (string.IsNullOrWhiteSpace(environment.SupabaseProjectRef)
                && string.IsNullOrWhiteSpace(environment.AzureAppServicePlanName)
                && string.IsNullOrWhiteSpace(environment.AzureAppServiceName)
                && string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName)
                && string.IsNullOrWhiteSpace(environment.ZensaVexCloudMachineId)
                && string.IsNullOrWhiteSpace(environment.ZensaVexCloudFirewallId)
                && string.IsNullOrWhiteSpace(environment.ZensaVexCloudMachineIpV4)
                && string.IsNullOrWhiteSpace(environment.ZensaVexCloudRegion)
                && string.IsNullOrWhiteSpace(environment.ZensaVexCloudSizeSlug)
                && string.IsNullOrWhiteSpace(environment.ZensaVexCloudDomainName)
                && environment.ZensaVexCloudSshKeyId == 0L
                && environment.ZensaVexCloudSshKeyFingerprintSecretId == Guid.Empty
                && environment.ZensaVexCloudSshPrivateKeySecretId == Guid.Empty)
            {
                // The local secret is removed before the cloud call. A failed persist does not
                // restore it.
                SecureLocalStorage.RemoveProjectEnvironmentSecret(_userContextService.UserId.Value.ToString(), project.Id, request.EnvironmentName);
                project.Environments.Remove(environment);

                try
                {
                    // Version-flow projects finalize through a dedicated cloud method that takes
                    // the original request. Other projects save the whole project with the
                    // environment already removed from its list.
                    OperationResultDto persistResult = project.UseVersionFlow.GetValueOrDefault()
                        ? await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "FinalizeVersionEnvironmentDeletionAsync", request, false, false)
                        : await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectInfo", project, false, false);

                    // A null result also counts as failure. The catch turns the thrown message
                    // into a localized lastError, which is reported after cleanup.
                    if (persistResult?.Success != true)
                    {
                        throw new InvalidOperationException(persistResult?.Message ?? "Unable to persist environment removal.");
                    }
                }
                catch (Exception ex)
                {
                    encounteredError = true;
                    lastError = string.Format(localizer.T(LocalStringKey.Project_FailedToPersistEnvironmentRemoval), ex.Message);
                }
            }

            // In version flow, an environment still in the list means the removal above was
            // skipped because resources remain. Non-version projects continue to cleanup and
            // completion in that case.
            if (project.UseVersionFlow.GetValueOrDefault() && project.Environments.Contains(environment))
            {
                yield return Fail("Some environment resources remain. Retry deletion in Publish to finish cleanup.");
                yield break;
            }

            EnvironmentOperationProgressDto? cleanupProgress = null;
            // Only Azure projects get resource-group cleanup; every other provider leaves
            // cleanupProgress null.
            if (project.DeploymentProvider.GetValueOrDefault() == DeploymentProviderType.Azure)
            {
                cleanupProgress = await _environmentCleanupEngine.CleanupAzureResourceGroupIfUnusedAsync(project, provisioningInfo);
            }

            if (cleanupProgress != null)
            {
                // Any pending step with a message marks an error. The message comes from the last
                // step that has one, completed or not, and falls back to the earlier lastError.
                if (cleanupProgress.Steps.Any(s => !s.IsCompleted && !string.IsNullOrWhiteSpace(s.ErrorMessage)))
                {
                    encounteredError = true;
                    lastError = cleanupProgress.Steps.LastOrDefault(s => !string.IsNullOrWhiteSpace(s.ErrorMessage))?.ErrorMessage ?? lastError;
                }

                // The cleanup steps replace the step list, so later snapshots no longer show the
                // preflight step.
                envprogress.Steps = cleanupProgress.Steps
                    .Select(s => new EnvironmentOperationStepDto { StepName = s.StepName, IsCompleted = s.IsCompleted, ErrorMessage = s.ErrorMessage })
                    .ToList();
                yield return Snapshot();
            }

            // This reports either a persistence failure or a cleanup failure that was recorded
            // above.
            if (encounteredError)
            {
                yield return Fail(lastError ?? localizer.T(LocalStringKey.Project_EnvironmentDeletionEncounteredError));
                yield break;
            }

            EnvironmentOperationStepDto completedStep = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepEnvironmentDeletionComplete),
                IsCompleted = true
            };
            // Concat builds a new list, so the cleanup step objects are not modified. The
            // completion step is shown in its own snapshot before Complete sets IsCompleted.
            envprogress.Steps = envprogress.Steps.Concat(new[] { completedStep }).ToList();
            yield return Snapshot();
            yield return Complete();
        }
    }
}
