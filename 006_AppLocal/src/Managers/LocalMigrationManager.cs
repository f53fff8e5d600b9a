/*
 * Brings a cloud-stored project up to the newest migration version this app knows, one numbered
 * step at a time, and separately rewrites legacy Gitea remotes in local repositories.
 * CheckAndApplyMigrationsAsync reads the project's recorded version from the cloud and fetches the
 * full project again before each step. It dispatches the step through ApplyMigrationAsync, writes
 * the new version back after each success, and stops at the first step that does not finish. Most
 * steps are thin calls to cloud MigrationManager methods; a few read bundled templates from the
 * app's Templates folder, edit files under the local project root, or move secrets out of local
 * secure storage. Steps report back through instance fields (failure reason, Azure re-auth
 * request, V19 notice flag) that are reset at the start of every run and read when the response is
 * built.
 */
using App.Local.Accessors;
using App.Local.Clients;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;
using System.Text.Json;

namespace App.Local.Managers
{ 
    /// <summary>
    /// Exposed as a manager service; both public methods require an authenticated user. The
    /// instance fields below carry per-step outcomes back to CheckAndApplyMigrationsAsync, so their
    /// values describe only the run that last set them.
    /// </summary>
    public class LocalMigrationManager : IManagerService
    {
        /// <summary>
        /// Source of the signed-in user's id, which V2, V5 and V18 use to reach per-user local
        /// storage, Supabase tokens and Azure tokens.
        /// </summary>
        private readonly LocalUserContextService _userContextService;
        private readonly FileSystemAccessor _fileSystemAccessor;
        /// <summary>
        /// Gateway for every cloud call in this class; each call names the remote manager and
        /// method by string and passes a request DTO.
        /// </summary>
        private readonly CloudServiceAccessor _cloudServiceAccessor;
        /// <summary>
        /// Reads the local project's config values for step 1.
        /// </summary>
        private readonly ConfigEngine _configEngine;
        /// <summary>
        /// Looks up App Service and Static Web App details in V2, and Azure tenants and
        /// subscriptions in V5.
        /// </summary>
        private readonly AzureSdkAccessor _azureSdkAccessor;
        /// <summary>
        /// Fetches the Supabase keys for an environment's project ref in V2.
        /// </summary>
        private readonly SupabaseEngine _supabaseEngine;
        /// <summary>
        /// Builds the localizer used for user-facing messages and for the errors raised when a
        /// template is missing.
        /// </summary>
        private readonly LocalizerFactory _localizerFactory;
        /// <summary>
        /// Does the actual remote rewriting for MigrateLegacyGiteaRemotesAsync; this class only
        /// checks its configuration and summarizes its reports.
        /// </summary>
        private readonly LegacyGiteaRemoteReconciler _legacyGiteaRemoteReconciler;
        /// <summary>
        /// Set by V5 when no tenant holding the workspace's subscription can be found. When it is
        /// true after the loop, the normal response is replaced by a re-auth request.
        /// </summary>
        private bool _azureReauthRequired;
        /// <summary>
        /// Workspace to name in the re-auth response; it is only meaningful while
        /// _azureReauthRequired is true.
        /// </summary>
        private Guid? _reauthWorkspaceId;
        /// <summary>
        /// Subscription the user must re-authenticate for; it is set together with
        /// _reauthWorkspaceId.
        /// </summary>
        private string? _reauthSubscriptionId;

        private bool _emittedV18Notice;

        /// <summary>
        /// Set when migration 19 actually changed tasks or narratives.
        /// </summary>
        private bool _emittedV19Notice;

        /// <summary>
        /// Short reason from the last failed migration step.
        /// </summary>
        private string? _lastStepFailure;

        /// <summary>
        /// Only stores the injected collaborators; no work is done until a public method is called.
        /// </summary>
        public LocalMigrationManager(
            LocalUserContextService userContextService,
            FileSystemAccessor fileSystemAccessor,
            CloudServiceAccessor cloudServiceAccessor,
            ConfigEngine configEngine,
            AzureSdkAccessor azureSdkAccessor,
            SupabaseEngine supabaseEngine,
            LocalizerFactory localizerFactory,
            LegacyGiteaRemoteReconciler legacyGiteaRemoteReconciler)
        {
            _userContextService = userContextService;
            _fileSystemAccessor = fileSystemAccessor;
            _cloudServiceAccessor = cloudServiceAccessor;
            _configEngine = configEngine;
            _azureSdkAccessor = azureSdkAccessor;
            _supabaseEngine = supabaseEngine;
            _localizerFactory = localizerFactory;
            _legacyGiteaRemoteReconciler = legacyGiteaRemoteReconciler;
        }

        /// <summary>
        /// Runs the reconciler over every managed repository and condenses the per-remote outcomes
        /// into one response. The work is synchronous, and the result is returned as an already
        /// completed task.
        /// </summary>
        [RequireAuthenticated]
        public Task<MigrateLegacyGiteaRemotesResponseDto> MigrateLegacyGiteaRemotesAsync(MigrateLegacyGiteaRemotesRequestDto request)
        {
            // When the reconciler reports it is not configured for migration, no repository is
            // touched and a failure response carrying the hostname message is returned at once.
            if (!_legacyGiteaRemoteReconciler.IsConfiguredForMigration())
            {
                return Task.FromResult(new MigrateLegacyGiteaRemotesResponseDto
                {
                    Success = false,
                    Message = "The canonical Gitea hostname is not configured for this environment."
                });
            }

            // One report per repository, each holding one result per remote the reconciler looked
            // at.
            IReadOnlyList<LegacyGiteaRemoteMigrationReport> reports = _legacyGiteaRemoteReconciler.ReconcileAllManagedRepositories();
            // Each repository name is the last segment of its path: a report path ending in
            // "repos\shop" gives "shop", and a path ending in a separator gives an empty name.
            // Status enums are sent as their names.
            MigrateLegacyGiteaRemotesResponseDto response = new MigrateLegacyGiteaRemotesResponseDto
            {
                RepositoryCount = reports.Count,
                Repositories = reports.Select(report => new LegacyGiteaRemoteRepositoryResultDto
                {
                    RepositoryName = Path.GetFileName(report.RepositoryPath),
                    Remotes = report.Results.Select(result => new LegacyGiteaRemoteResultDto
                    {
                        RemoteName = result.RemoteName,
                        Direction = result.Direction,
                        Status = result.Status.ToString(),
                        Message = result.Message
                    }).ToList()
                }).ToList()
            };

            // The totals run over the remotes of all repositories together. Example: results
            // Changed, Unchanged, Skipped and Failed give counts of 1, 1, 1 and 1 and Success
            // false. With no repositories every count is 0 and Success is true.
            List<LegacyGiteaRemoteMigrationResult> allResults = reports.SelectMany(report => report.Results).ToList();
            response.ChangedCount = allResults.Count(result => result.Status == LegacyGiteaRemoteMigrationStatus.Changed);
            response.UnchangedCount = allResults.Count(result => result.Status == LegacyGiteaRemoteMigrationStatus.Unchanged);
            response.SkippedCount = allResults.Count(result => result.Status == LegacyGiteaRemoteMigrationStatus.Skipped);
            response.FailedCount = allResults.Count(result => result.Status == LegacyGiteaRemoteMigrationStatus.Failed);
            // Only failures decide the outcome, so skipped remotes still leave Success true.
            response.Success = response.FailedCount == 0;
            response.Message = response.Success
                ? "Legacy Gitea remote migration completed."
                : "One or more local repositories could not be migrated.";

            return Task.FromResult(response);
        }

        /// <summary>
        /// Main entry point for version migrations. It returns Success false only for a missing
        /// project id, a project that needs a newer app, a missing project record, or an Azure
        /// re-auth request. A step that fails or throws still returns Success true, with
        /// FailedMigrationVersion set and the reason as Message.
        /// </summary>
        [RequireAuthenticated]
        public async Task<CheckAndApplyMigrationsResponseDto> CheckAndApplyMigrationsAsync(ProjectIdDto projectIdDto)
        {
            // One localizer per run; it is passed to the failure recorders so every message in
            // this run uses the same language.
            ILocalizer t = await _localizerFactory.CreateAsync();

            // Reset reauth signal
            _azureReauthRequired = false;
            // Steps write these fields during the loop below. Clearing them first keeps an earlier
            // run's failure reason, notice flag or re-auth request out of this response.
            _reauthWorkspaceId = null;
            _reauthSubscriptionId = null;
            _emittedV18Notice = false;
            _emittedV19Notice = false;
            _lastStepFailure = null;

            // A null DTO and Guid.Empty are both rejected before any cloud call is made.
            if (projectIdDto == null || projectIdDto.ProjectId == Guid.Empty)
            {
                return new CheckAndApplyMigrationsResponseDto
                {
                    Success = false,
                    Message = t.T(LocalStringKey.Migration_ProjectIdRequired)
                };
            }

            // This read is not wrapped in a try, so an exception while reading the version goes
            // straight to the caller. The latest version comes from a hard-coded constant.
            int currentVersion = await GetProjectVersionCloudAsync(projectIdDto.ProjectId);
            int latestVersion = GetLatestMigrationVersion();

            // If this copy is behind the project (newer server), bail out but tell clients to update.
            if (currentVersion > latestVersion)
            {
                // Nothing is changed, and the pin step below is not reached either.
                // RequiresAppUpdate tells the client that the project has recorded more steps than
                // this app defines.
                return new CheckAndApplyMigrationsResponseDto
                {
                    Success = false,
                    RequiresAppUpdate = true,
                    Message = t.T(LocalStringKey.Migration_ProjectNeedsNewerStudio)
                };
            }

            // Pin environment subscription cards once the version has been validated.
            await ApplyPinEnvironmentSubscriptionCardsAsync(projectIdDto.ProjectId);

            // Up-to-date projects return here only after the pin call above, so that call runs on
            // every request that passes the version check.
            if (currentVersion == latestVersion)
            {
                return new CheckAndApplyMigrationsResponseDto
                {
                    Success = true,
                    Message = t.T(LocalStringKey.Migration_ProjectUpToDate),
                    MigrationsApplied = false
                };
            }

            // Loop state: failedVersion is the first step that did not finish; switchPending marks
            // a v29 switch the cloud asked to retry later; notices collect messages for the
            // client; anyMigrationsApplied records whether any step finished in this run.
            int? failedVersion = null;
            bool switchPending = false;
            List<MigrationNoticeDto> notices = new List<MigrationNoticeDto>();
            bool anyMigrationsApplied = false;

            // Steps run strictly in order from the version after the recorded one up to the
            // latest. For example, recorded 27 with latest 30 runs 28, 29 and 30. Each success
            // writes its version before the next step starts, so after a failure the next run
            // resumes at the failed step.
            for (int v = currentVersion + 1; v <= latestVersion; v++)
            {
                // Refresh project to account for potential changes (project can be modified by preceding migrations)
                ProjectFullDto? project;
                // The project is fetched again before each step because earlier steps can change
                // it on the cloud. A fetch error is recorded as the failure of step v.
                try
                {
                    project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>("ProjectManager", "GetProjectFull", projectIdDto);
                }
                catch (Exception ex)
                {
                    RecordStepException(ex, projectIdDto.ProjectId, v, t);
                    failedVersion = v;
                    break;
                }
                // A missing project record ends the whole run with Success false and drops any
                // notices gathered so far.
                if (project == null)
                {
                    return new CheckAndApplyMigrationsResponseDto
                    {
                        Success = false,
                        Message = t.T(LocalStringKey.Migration_ProjectRecordNotFound)
                    };
                }

                // Projects not yet on the version flow are switched to updates at step 29.
                if (v == 29 && project.UseVersionFlow != true)
                {
                    // For these projects the switch call is the whole of step 29. Switched moves
                    // on to step 30 without writing version 29 here. TryAgainLater stops the loop
                    // without marking a failure. Any other outcome, including a call that threw,
                    // marks 29 as failed.
                    SwitchToUpdatesResultDto? retryResult;
                    try
                    {
                        retryResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<SwitchToUpdatesResultDto>(
                            "MigrationManager", "MigrateSwitchToUpdatesV29Async",
                            new ProjectIdDto { ProjectId = project.Id }, true, false);
                    }
                    catch (Exception retryEx)
                    {
                        Serilog.Log.Warning(retryEx, "Switching project {ProjectId} to updates failed", project.Id);
                        // A user-facing exception's own text is shown unchanged. Otherwise the
                        // reason is the localized timeout text or the switch-specific
                        // unexpected-failure text, chosen by IsTimeout.
                        _lastStepFailure = retryEx is App.ServiceInvoker.UserFacingException
                            ? retryEx.Message
                            : IsTimeout(retryEx) ? t.T(LocalStringKey.Migration_StepTimedOut) : t.T(LocalStringKey.Migration_SwitchToUpdatesFailedUnexpectedly);
                        retryResult = null;
                    }

                    if (retryResult?.Switched == true)
                    {
                        anyMigrationsApplied = true;
                        // continue skips ApplyMigrationAsync and UpdateProjectVersionCloudAsync
                        // for v29. Step 30 then records version 30 through its own cloud call.
                        continue;
                    }
                    if (retryResult?.TryAgainLater == true)
                    {
                        // The switch is still pending; not a failure. Stop here.
                        switchPending = true;
                        // failedVersion stays null here, so the response carries the completion
                        // text with SwitchToUpdatesPending set.
                        break;
                    }

                    failedVersion = v;
                    // A null result means the call threw, with its reason already recorded above,
                    // or returned nothing. In both cases the loop stops without replacing
                    // _lastStepFailure.
                    if (retryResult == null)
                    {
                        break;
                    }

                    // Blank cloud messages become null, so the final response falls back to the
                    // generic step-failed text.
                    _lastStepFailure = string.IsNullOrWhiteSpace(retryResult.Message) ? null : retryResult.Message.Trim();
                    Serilog.Log.Warning("Project {ProjectId} could not switch to updates: {Reason}", project.Id, _lastStepFailure ?? "(no reason reported)");
                    break;
                }

                bool stepApplied;
                try
                {
                    // The step and its version write share one try. If the version write throws
                    // after the step succeeded, the step counts as failed and runs again next
                    // time. Step 30 is excluded because it writes its version itself.
                    stepApplied = await ApplyMigrationAsync(project, v);

                    // V30 records its version on the cloud side itself.
                    if (stepApplied && v != 30)
                    {
                        await UpdateProjectVersionCloudAsync(project.Id, v);
                    }
                }
                catch (Exception ex)
                {
                    RecordStepException(ex, project.Id, v, t);
                    stepApplied = false;
                }

                if (stepApplied)
                {
                    anyMigrationsApplied = true;

                    // Emit user-facing notice for V12 migration
                    if (v == 12)
                    {
                        // Notice keys are plain strings that the client resolves. The V12 notice
                        // is added whenever step 12 succeeds.
                        notices.Add(new MigrationNoticeDto
                        {
                            Version = 12,
                            Key = "BuildAssistantUpgrade_ReadmeTask"
                        });
                    }

                    // Emit user-facing notice for V19 (only if the migration actually changed something).
                    if (v == 19 && _emittedV19Notice)
                    {
                        // _emittedV19Notice is set inside ApplyRemoveReviewModeMigrationV19 from
                        // the change counts in the cloud's message.
                        notices.Add(new MigrationNoticeDto
                        {
                            Version = 19,
                            Key = "ReviewModeRemoved"
                        });
                    }
                }
                else
                {
                    // The first step that does not finish ends the loop, so later steps never run
                    // on top of it.
                    failedVersion = v;
                    Serilog.Log.Warning("Project {ProjectId} update step {Version} did not finish: {Reason}", project.Id, v, _lastStepFailure ?? "(no reason reported)");
                    break;
                }
            }

            // Re-auth takes precedence over every other outcome. It reports MigrationsApplied
            // false even when earlier steps in this run finished and had their versions recorded.
            if (_azureReauthRequired)
            {
                return new CheckAndApplyMigrationsResponseDto
                {
                    Success = false,
                    Message = t.T(LocalStringKey.Migration_AzureReauthRequired),
                    AzureReauthRequired = true,
                    WorkspaceId = _reauthWorkspaceId,
                    AzureRequiredSubscriptionId = _reauthSubscriptionId,
                    MigrationsApplied = false
                };
            }

            // The message is the completion text when no step failed, which includes a pending
            // switch. When a step failed it is the recorded reason, or a generic failure text if
            // no reason was recorded.
            return new CheckAndApplyMigrationsResponseDto
            {
                Success = true,
                Message = !failedVersion.HasValue
                    ? t.T(LocalStringKey.Migration_CompleteMayBePendingPrereqs)
                    : !string.IsNullOrWhiteSpace(_lastStepFailure)
                        ? _lastStepFailure!
                        : t.T(LocalStringKey.Migration_StepFailedWithoutReason),
                MigrationsApplied = anyMigrationsApplied,
                SwitchToUpdatesPending = switchPending,
                FailedMigrationVersion = failedVersion,
                Notices = notices
            };
        }

        /// <summary>
        /// Counts cancellations as timeouts, including task cancellations, which derive from
        /// OperationCanceledException. Only one level of InnerException is checked, so a timeout
        /// nested deeper is reported as an unexpected failure.
        /// </summary>
        private static bool IsTimeout(Exception exception)
            => exception is OperationCanceledException
               || exception is TimeoutException
               || exception.InnerException is TimeoutException;

        /// <summary>
        /// Logs the exception and sets _lastStepFailure using the same three-way choice as the v29
        /// switch, but with the general unexpected-failure text.
        /// </summary>
        private void RecordStepException(Exception exception, Guid projectId, int version, ILocalizer t)
        {
            Serilog.Log.Warning(exception, "Project {ProjectId} update step {Version} threw", projectId, version);
            _lastStepFailure = exception is App.ServiceInvoker.UserFacingException
                ? exception.Message
                : IsTimeout(exception) ? t.T(LocalStringKey.Migration_StepTimedOut) : t.T(LocalStringKey.Migration_StepFailedUnexpectedly);
        }

        /// <summary>
        /// Runs outside the numbered ladder and never changes the recorded version. Failures go
        /// only to standard error and never affect the response or stop the loop.
        /// </summary>
        private async Task ApplyPinEnvironmentSubscriptionCardsAsync(Guid projectId)
        {
            try
            {
                OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("MigrationManager", "MigratePinEnvironmentSubscriptionCardsAsync", new ProjectIdDto { ProjectId = projectId });
                // A null result is treated as success; only an explicit Success false is written
                // out.
                if (result != null && !result.Success)
                {
                    Console.Error.WriteLine($"[Migration] Pinning environment subscription cards reported a failure for project {projectId}: {result.Message}");
                }
            }
            catch (Exception ex)
            {
                // Best-effort: a failed pin here must not block the rest of the migration ladder.
                Console.Error.WriteLine($"[Migration] Pinning environment subscription cards failed for project {projectId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Must equal the highest case in ApplyMigrationAsync. A higher number sends the loop into
        /// the default case, which throws. A lower one leaves steps unreachable and makes projects
        /// already at the higher version ask for an app update.
        /// </summary>
        private int GetLatestMigrationVersion()
        {
            // Update whenever a migration step is added
            return 30;
        }

        /// <summary>
        /// The cloud result is dereferenced directly, so a null result throws here and the
        /// exception leaves CheckAndApplyMigrationsAsync.
        /// </summary>
        private async Task<int> GetProjectVersionCloudAsync(Guid projectId)
        {
            var dto = new ProjectIdDto { ProjectId = projectId };
            var versionDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectVersionDto>("MigrationManager", "GetProjectVersionAsync", dto);
            return versionDto.Version;
        }

        /// <summary>
        /// The result of the version write is not inspected; only a thrown exception makes the loop
        /// treat the step as failed.
        /// </summary>
        private async Task UpdateProjectVersionCloudAsync(Guid projectId, int newVersion)
        {
            var request = new UpdateProjectVersionRequestDto
            {
                ProjectId = projectId,
                NewVersion = newVersion
            };
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("MigrationManager", "UpdateProjectVersionAsync", request);
        }

        /// <summary>
        /// Maps a version number to its step. It returns true when the step is done and its version
        /// may be recorded, and false when the loop must stop. Exceptions are caught by the loop
        /// and recorded as that step's failure reason. A step that returns false without setting
        /// _lastStepFailure ends up with the generic failure text.
        /// </summary>
        private async Task<bool> ApplyMigrationAsync(ProjectFullDto project, int version)
        {
            // The localizer is only needed here for the unknown-version message.
            ILocalizer t = await _localizerFactory.CreateAsync();
            switch (version)
            {
                // Step 1 succeeds whenever both calls return without throwing; their cloud results
                // are not checked.
                case 1:
                    await ApplyProjectConfigValuesMigration(project);
                    await ApplyUpdateDeployYmlMigration(project);
                    return true;

                case 2:
                    return await ApplyEnvironmentConfigMigrationV2(project);

                case 3:
                    return await ApplyViteConfigAndPackageJsonMigrationV3(project);

                case 4:
                    return await ApplyBackfillAzureSecretsMigrationV4(project);

                case 5:
                    return await ApplyBackfillAzureTenantAndTokensMigrationV5(project);

                case 6:
                    return await ApplyWatchAppSettingsAndApiTestsMigrationV6(project);

                case 7:
                    return await ApplyViteRestartPluginMigrationV7(project);

                case 8:
                    return await ApplySystemContextOverviewMigrationV8(project);

                case 9:
                    return await ApplyFlattenUserStoriesMigrationV9(project);

                case 10:
                    return await ApplyRemoveViteServerOpenMigrationV10(project);

                case 11:
                    return await ApplyProjectReadmeMigrationV11(project);

                case 12:
                    return await ApplyAddUpdateProjectReadmeTaskMigrationV12(project);

                case 13:
                    return await ApplySanitizeSystemContextTextMigrationV13(project);

                case 14:
                    return await ApplyApiClientAbortSignalMigrationV14(project);

                case 15:
                    return await ApplyBackfillWorkflowCompletionMigrationV15(project);

                case 16:
                    return await ApplyBackfillInitialPlanningCompleteMigrationV16(project);

                // Step 17 does no work here and succeeds, so its version is simply recorded.
                case 17:
                    return true;

                case 18:
                    // Move stored DB password out of local storage on this machine into the environment secret.
                    return await ApplyMigrateLegacyLocalSupabaseDbPasswordToEnvironmentSecretV18(project);

                case 19:
                    return await ApplyRemoveReviewModeMigrationV19(project);

                case 20:
                    return await ApplyDotnetSdkAlignmentMigrationV20(project);

                case 21:
                    return await ApplyBackfillGenesisPlanningCompleteMigrationV21(project);

                case 22:
                    return await ApplyWorkflowDiffFoundationMigrationV22(project);

                case 23:
                    return await ApplyBackfillProjectUserFriendlyNameMigrationV23(project);

                case 24:
                    return await ApplyBackfillConfigDescriptionsMigrationV24(project);

                case 25:
                    return await ApplyBackfillCompletedTaskTimestampsMigrationV25(project);

                // Step 26 does no work here and succeeds, so its version is simply recorded.
                case 26:
                    return true;

                case 27:
                    return await ApplyAddApiHealthEndpointMigrationV27(project);

                case 28:
                    return await ApplyConfigureForwardedHeadersMigrationV28(project);

                // In the loop, projects without the version flow are handled before this dispatch.
                // This case is therefore only reached with UseVersionFlow true, and it returns
                // true so the loop records 29.
                case 29:
                    // Projects already switched (e.g. created on the new version) skip straight to recording the version.
                    return project.UseVersionFlow == true;

                // Step 30 writes version 30 itself, which is why the loop skips its own version
                // write for v30. A failed or null result stores the cloud message, which may be
                // null, as the failure reason.
                case 30:
                    OperationResultDto? flipResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                        "MigrationManager", "UpdateProjectVersionAsync",
                        new UpdateProjectVersionRequestDto { ProjectId = project.Id, NewVersion = 30 }, true, false);
                    if (flipResult?.Success == true)
                    {
                        return true;
                    }
                    _lastStepFailure = flipResult?.Message;
                    return false;

                // An unknown version throws. Because this is not a user-facing exception, the loop
                // records it with the generic unexpected-failure text.
                default:
                    throw new Exception(string.Format(t.T(LocalStringKey.Migration_VersionNotDefined), version));
            }
        }

        /// <summary>
        /// Steps 27 and 28 both use the shared helper, which keeps the cloud's failure message.
        /// </summary>
        private Task<bool> ApplyConfigureForwardedHeadersMigrationV28(ProjectFullDto project) =>
            RunCloudMigrationStepAsync("MigrateConfigureForwardedHeadersV28Async", project.Id);

        private Task<bool> ApplyAddApiHealthEndpointMigrationV27(ProjectFullDto project) =>
            RunCloudMigrationStepAsync("MigrateAddApiHealthEndpointV27Async", project.Id);

        /// <summary>
        /// Calls a cloud migration that takes only the project id. Unlike the older per-step
        /// methods, a failure here stores the cloud's message as the reason shown to the user.
        /// </summary>
        private async Task<bool> RunCloudMigrationStepAsync(string methodName, Guid projectId)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager", methodName, new ProjectIdDto { ProjectId = projectId }, true, false);

            if (result?.Success == true)
            {
                return true;
            }

            _lastStepFailure = result?.Message;
            return false;
        }

        /// <summary>
        /// Steps 25, 24, 23, 22, 21, 16, 15, 13, 12, 10, 9 and 8 share this shape: one cloud call
        /// with the project id, and success only for a non-null result with Success true. No
        /// failure reason is recorded, so the user sees the generic text.
        /// </summary>
        private async Task<bool> ApplyBackfillCompletedTaskTimestampsMigrationV25(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateBackfillCompletedTaskTimestampsV25Async",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        private async Task<bool> ApplyBackfillConfigDescriptionsMigrationV24(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateBackfillConfigDescriptionsV24Async",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        private async Task<bool> ApplyBackfillProjectUserFriendlyNameMigrationV23(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateBackfillProjectUserFriendlyNameV23Async",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        private async Task<bool> ApplyWorkflowDiffFoundationMigrationV22(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateWorkflowDiffFoundationV22Async",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        private async Task<bool> ApplyBackfillGenesisPlanningCompleteMigrationV21(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateBackfillGenesisPlanningCompleteV21Async",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        /// <summary>
        /// Succeeds whenever the cloud call succeeds. The change counts in its message only decide
        /// whether the review-mode notice is shown.
        /// </summary>
        private async Task<bool> ApplyRemoveReviewModeMigrationV19(ProjectFullDto project)
        {
            OperationResultDto? res = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateRemoveReviewModeV19Async",
                new ProjectIdDto { ProjectId = project.Id });
            if (res == null || !res.Success)
            {
                return false;
            }

            try
            {
                // Counts are read from fixed labels in the message. For example,
                // "InReview->InProgress=3, NeedsChanges->InProgress=0, narratives updated=2" sums
                // to 5, so the notice is shown. A message with none of the labels sums to 0 and no
                // notice appears.
                string msg = res.Message ?? string.Empty;
                int tasksChanged = ParseCount(msg, "InReview->InProgress=")
                    + ParseCount(msg, "NeedsChanges->InProgress=")
                    + ParseCount(msg, "narratives updated=");
                _emittedV19Notice = tasksChanged > 0;
            }
            catch
            {
                // A parsing error only suppresses the notice; the step still counts as applied.
                _emittedV19Notice = false;
            }

            return true;
        }

        /// <summary>
        /// Sends the bundled deploy.yml template and a fixed global.json body to the cloud. A
        /// missing template throws, and the loop records that as the step's failure.
        /// </summary>
        private async Task<bool> ApplyDotnetSdkAlignmentMigrationV20(ProjectFullDto project)
        {
            string localDir = AppContext.BaseDirectory;
            string deployYmlPath = Path.Combine(localDir, "Templates", "deploy.yml");
            if (!File.Exists(deployYmlPath))
            {
                ILocalizer t = await _localizerFactory.CreateAsync();
                throw new FileNotFoundException(t.T(LocalStringKey.Migration_DeployYmlTemplateMissing), deployYmlPath);
            }

            string deployYml = await File.ReadAllTextAsync(deployYmlPath);

            // TrimEnd plus one newline leaves exactly one trailing newline; for example,
            // "jobs:\n\n  " becomes "jobs:\n".
            MigrateDotnetSdkAlignmentRequestDto migrateRequest = new MigrateDotnetSdkAlignmentRequestDto
            {
                ProjectId = project.Id,
                DeployYmlContent = deployYml.TrimEnd() + "\n",
                GlobalJsonContent = "{\n  \"sdk\": {\n    \"version\": \"8.0.418\",\n    \"rollForward\": \"latestFeature\"\n  }\n}\n"
            };

            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager", "MigrateDotnetSdkAlignmentV20Async", migrateRequest);

            return result != null && result.Success;
        }

        /// <summary>
        /// Move any stored local-machine DB password from private local storage into the environment secret.
        /// </summary>
        private async Task<bool> ApplyMigrateLegacyLocalSupabaseDbPasswordToEnvironmentSecretV18(ProjectFullDto project)
        {
            // With no environments there is nothing to move, and the step succeeds so its version
            // is recorded.
            if (project.Environments == null || project.Environments.Count == 0)
            {
                return true;
            }

            // Without a signed-in user id the per-user local storage cannot be read, and the step
            // still returns true.
            Guid userId = _userContextService.UserId ?? Guid.Empty;
            if (userId == Guid.Empty)
            {
                return true;
            }

            foreach (ProjectEnvironmentDto env in project.Environments)
            {
                if (string.IsNullOrWhiteSpace(env.Name))
                {
                    continue;
                }

                // Local secure storage is keyed by user id, project id and environment name;
                // environments with nothing stored are skipped.
                ProjectEnvironmentSecret? leg = SecureLocalStorage.GetProjectEnvironmentSecret(userId.ToString(), project.Id, env.Name);
                string? legacy = leg?.SupabaseDatabasePassword;
                if (string.IsNullOrWhiteSpace(legacy))
                {
                    continue;
                }

                try
                {
                    // Each environment is handled on its own. A failure or exception for one is
                    // ignored and the loop moves on to the next.
                    SecretOperationResultDto? store = await _cloudServiceAccessor.InvokeCloudMethodAsync<SecretOperationResultDto>(
                        "ProjectManager",
                        "SetEnvironmentSecretValueAsync",
                        new SetEnvironmentSecretValueRequestDto
                        {
                            ProjectId = project.Id,
                            EnvironmentName = env.Name,
                            ConfigKey = "SupabaseDatabasePassword",
                            Type = ConfigType.Variable,
                            SecretValue = legacy
                        },
                        requireAuthenticatedUser: false,
                        throwIfFailed: true);

                    // The local copy is removed only after the cloud confirms the store, so when
                    // the store does not succeed the password stays in local storage.
                    if (store?.Success == true)
                    {
                        // Remove from private local storage.
                        SecureLocalStorage.RemoveProjectEnvironmentSecret(userId.ToString(), project.Id, env.Name);
                    }
                }
                catch
                {
                }
            }

            // Returns true whatever the per-environment outcomes were, so the version advances
            // even if some passwords stayed local.
            return true;
        }

        private async Task<bool> ApplyBackfillInitialPlanningCompleteMigrationV16(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateBackfillInitialPlanningCompleteV16Async",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        private async Task<bool> ApplyBackfillWorkflowCompletionMigrationV15(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateBackfillWorkflowCompletionTaskIdsV15Async",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        /// <summary>
        /// Step 14 sends the bundled api-client.ts template with the project id; a missing template
        /// throws and fails the step.
        /// </summary>
        private async Task<bool> ApplyApiClientAbortSignalMigrationV14(ProjectFullDto project)
        {
            string apiClientContent = await LoadProjectApiClientTemplateContentAsync();
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateApiClientAbortSignalAsync",
                new MigrateApiClientAbortSignalRequestDto { ProjectId = project.Id, ApiClientContent = apiClientContent });

            return result != null && result.Success;
        }

        /// <summary>
        /// All template loaders follow one pattern: they read from Templates under the app base
        /// directory, throw FileNotFoundException with a localized message when the file is absent,
        /// and return the content with exactly one trailing newline.
        /// </summary>
        private async Task<string> LoadProjectApiClientTemplateContentAsync()
        {
            string templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "api-client.ts");
            if (!File.Exists(templatePath))
            {
                ILocalizer t = await _localizerFactory.CreateAsync();
                throw new FileNotFoundException(t.T(LocalStringKey.Migration_ApiClientTemplateMissing), templatePath);
            }

            string templateContent = await File.ReadAllTextAsync(templatePath);
            return templateContent.TrimEnd() + "\n";
        }

        private async Task<bool> ApplySanitizeSystemContextTextMigrationV13(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateSanitizeSystemContextTextAsync",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        private async Task<bool> ApplyAddUpdateProjectReadmeTaskMigrationV12(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateAddUpdateProjectReadmeTaskV12Async",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        /// <summary>
        /// Step 11 sends the bundled project README template with the project id.
        /// </summary>
        private async Task<bool> ApplyProjectReadmeMigrationV11(ProjectFullDto project)
        {
            string readmeContent = await LoadProjectReadmeTemplateContentAsync();
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateProjectReadmeAsync",
                new MigrateProjectReadmeRequestDto { ProjectId = project.Id, ReadmeContent = readmeContent });

            return result != null && result.Success;
        }

        private async Task<string> LoadProjectReadmeTemplateContentAsync()
        {
            string templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "project-readme.md");
            if (!File.Exists(templatePath))
            {
                ILocalizer t = await _localizerFactory.CreateAsync();
                throw new FileNotFoundException(t.T(LocalStringKey.Migration_ProjectReadmeTemplateMissing), templatePath);
            }

            string templateContent = await File.ReadAllTextAsync(templatePath);
            return templateContent.TrimEnd() + "\n";
        }

        private async Task<bool> ApplyRemoveViteServerOpenMigrationV10(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateRemoveViteServerOpenAsync",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        private async Task<bool> ApplySystemContextOverviewMigrationV8(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateSystemContextOverviewAsync",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        private async Task<bool> ApplyFlattenUserStoriesMigrationV9(ProjectFullDto project)
        {
            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateWorkflowsFlattenUserStoriesAsync",
                new ProjectIdDto { ProjectId = project.Id });

            return result != null && result.Success;
        }

        /// <summary>
        /// Edits the local project. It makes App.Api.csproj watch both appsettings files exactly
        /// once, creates the App.Api.Tests project and its ephemeral-tests folder, and adds the
        /// test project to Services.sln when it can. Any exception, including the two thrown below,
        /// is caught at the end and becomes false with no recorded reason.
        /// </summary>
        private async Task<bool> ApplyWatchAppSettingsAndApiTestsMigrationV6(ProjectFullDto project)
        {
            try
            {
                ILocalizer t = await _localizerFactory.CreateAsync();

                // 1) Update App.Api.csproj to ensure appsettings Watch Items are present exactly once
                string projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
                string apiDir = Path.Combine(projectRoot, "Services", "App.Api");
                // A project without an App.Api folder has nothing to update, and the step
                // succeeds.
                if (!Directory.Exists(apiDir))
                {
                    return true;
                }
                string csprojPath = Path.Combine(apiDir, "App.Api.csproj");
                if (!File.Exists(csprojPath))
                {
                    throw new FileNotFoundException(t.T(LocalStringKey.Migration_AppApiProjectNotFoundV6), csprojPath);
                }

                // Ensure writable
                FileAttributes attrs = File.GetAttributes(csprojPath);
                // Clearing the read-only flag first lets the Save below write the file.
                if (attrs.HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(csprojPath, attrs & ~FileAttributes.ReadOnly);
                }

                System.Xml.Linq.XDocument csprojDoc = System.Xml.Linq.XDocument.Load(csprojPath);
                System.Xml.Linq.XElement? root = csprojDoc.Root;
                if (root == null)
                {
                    return false;
                }

                // The new elements use the root's default namespace, so they fit the existing file
                // whether or not it declares one.
                System.Xml.Linq.XNamespace ns = root.GetDefaultNamespace();
                System.Xml.Linq.XName itemGroupName = ns + "ItemGroup";
                System.Xml.Linq.XName watchName = ns + "Watch";

                // Remove existing Watch Includes for appsettings files (regardless of attributes)
                List<System.Xml.Linq.XElement> existingWatchElements = root
                    .Descendants()
                    .Where(e => string.Equals(e.Name.LocalName, "Watch", StringComparison.OrdinalIgnoreCase))
                    .Where(e => string.Equals((string?)e.Attribute("Include"), "appsettings.json", StringComparison.OrdinalIgnoreCase)
                             || string.Equals((string?)e.Attribute("Include"), "appsettings.Development.json", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Matching is by local name and a case-insensitive Include, so these entries are
                // removed from any ItemGroup and any namespace. Reruns therefore end with exactly
                // one pair, not duplicates.
                foreach (System.Xml.Linq.XElement e in existingWatchElements)
                {
                    e.Remove();
                }

                // Add a clean ItemGroup containing clean Watch elements
                System.Xml.Linq.XElement newItemGroup = new System.Xml.Linq.XElement(
                    itemGroupName,
                    new System.Xml.Linq.XElement(watchName, new System.Xml.Linq.XAttribute("Include", "appsettings.json")),
                    new System.Xml.Linq.XElement(watchName, new System.Xml.Linq.XAttribute("Include", "appsettings.Development.json"))
                );
                // The pair is appended as a new ItemGroup at the end of the project.
                root.Add(newItemGroup);

                csprojDoc.Save(csprojPath);

                // Validate save by re-loading and checking presence of watch items
                System.Xml.Linq.XDocument savedDoc = System.Xml.Linq.XDocument.Load(csprojPath);
                // The file is read again to confirm both entries survived the save. If not, the
                // thrown exception becomes a false result below.
                if (!HasWatch(savedDoc, "appsettings.json") || !HasWatch(savedDoc, "appsettings.Development.json"))
                {
                    throw new Exception(t.T(LocalStringKey.Migration_AppApiWatchEntriesFailed));
                }

                // 2) Create test project folder, csproj and ephemeral folder
                string testsDir = Path.Combine(projectRoot, "Services", "App.Api.Tests");
                string testCsproj = Path.Combine(testsDir, "App.Api.Tests.csproj");
                string ephemeralDir = Path.Combine(testsDir, "ephemeral-tests");

                // CreateDirectory does nothing for folders that already exist, and the csproj and
                // README are written only when missing, so existing test files are never
                // overwritten.
                Directory.CreateDirectory(testsDir);
                Directory.CreateDirectory(ephemeralDir);

                if (!File.Exists(testCsproj))
                {
                    // The test project file is a fixed template that references App.Api through a
                    // relative path from the sibling folder.
                    string testContent = @"<Project Sdk=""Microsoft.NET.Sdk"">
  <PropertyGroup>
    <TargetFramework>net8.0</TargetFramework>
    <IsPackable>false</IsPackable>
    <Nullable>enable</Nullable>
  </PropertyGroup>
  <ItemGroup>
    <PackageReference Include=""xunit"" Version=""2.7.0"" />
    <PackageReference Include=""xunit.runner.visualstudio"" Version=""2.5.7"">
      <PrivateAssets>all</PrivateAssets>
      <IncludeAssets>runtime; build; native; contentfiles; analyzers; buildtransitive</IncludeAssets>
    </PackageReference>
    <PackageReference Include=""Microsoft.NET.Test.Sdk"" Version=""17.11.0"" />
  </ItemGroup>
  <ItemGroup>
    <ProjectReference Include=""..\App.Api\App.Api.csproj"" />
  </ItemGroup>
</Project>
";
                    await File.WriteAllTextAsync(testCsproj, testContent);
                }

                string readmePath = Path.Combine(ephemeralDir, "README.md");
                if (!File.Exists(readmePath))
                {
                    string readme = @"Ephemeral Validation Scripts

- This folder is intentionally empty by default.
- The Coding Agent writes ad-hoc validation scripts here to debug/verify behavior during a task.
- These scripts are temporary and will be cleaned automatically when completing a task.
";
                    await File.WriteAllTextAsync(readmePath, readme);
                }

                // 3) Optionally add test project to Services.sln if missing
                try
                {
                    // Solution edits have their own try, so a malformed or unwritable solution
                    // file does not fail the step.
                    string slnPath = Path.Combine(projectRoot, "Services", "Services.sln");
                    if (File.Exists(slnPath))
                    {
                        string sln = await File.ReadAllTextAsync(slnPath);
                        // Any case-insensitive occurrence of App.Api.Tests in the solution text is
                        // taken to mean the project is already present, which stops reruns from
                        // adding a second entry.
                        if (sln.IndexOf("App.Api.Tests", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            // A fresh upper-case GUID links the Project block to the configuration
                            // lines added below.
                            string guid = Guid.NewGuid().ToString().ToUpperInvariant();
                            string projectTypeGuid = "{9A19103F-16F7-4668-BE54-9A1E7A4F7556}"; // C# project
                            string projectBlock = $"Project(\"{projectTypeGuid}\") = \"App.Api.Tests\", \"App.Api.Tests\\App.Api.Tests.csproj\", \"{{{guid}}}\"\r\nEndProject\r\n";

                            // Insert project block before first "Global"
                            int globalIdx = sln.IndexOf("\nGlobal", StringComparison.Ordinal);
                            // The block is inserted at the newline before the first line beginning
                            // with Global; if there is none, it is appended at the end.
                            if (globalIdx < 0) globalIdx = sln.Length;
                            sln = sln.Insert(globalIdx, projectBlock);

                            // Add configuration entries under the first ProjectConfigurationPlatforms section if present
                            int configIdx = sln.IndexOf("GlobalSection(ProjectConfigurationPlatforms)", StringComparison.Ordinal);
                            if (configIdx >= 0)
                            {
                                int endIdx = sln.IndexOf("EndGlobalSection", configIdx, StringComparison.Ordinal);
                                // The four build lines go just before the first EndGlobalSection
                                // after the ProjectConfigurationPlatforms header, so they land
                                // inside that section. If the section is absent, the project is
                                // listed without configurations.
                                if (endIdx > configIdx)
                                {
                                    string cfg1 = $"\t\t{{{guid}}}.Debug|Any CPU.ActiveCfg = Debug|Any CPU\r\n";
                                    string cfg2 = $"\t\t{{{guid}}}.Debug|Any CPU.Build.0 = Debug|Any CPU\r\n";
                                    string cfg3 = $"\t\t{{{guid}}}.Release|Any CPU.ActiveCfg = Release|Any CPU\r\n";
                                    string cfg4 = $"\t\t{{{guid}}}.Release|Any CPU.Build.0 = Release|Any CPU\r\n";
                                    sln = sln.Insert(endIdx, cfg1 + cfg2 + cfg3 + cfg4);
                                }
                            }

                            await File.WriteAllTextAsync(slnPath, sln);
                        }
                    }
                }
                catch
                {
                    // Ignore solution errors gracefully
                }

                // Solution errors do not fail the step; only the csproj and test-folder work above
                // can.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Step 1, part one: starts from a fixed set of default config values, lays the local
        /// project's configs over them, and sends the merged list to the cloud project record.
        /// </summary>
        private async Task ApplyProjectConfigValuesMigration(ProjectFullDto project)
        {
            string projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
            var localConfigs = _configEngine.GetAllConfigs(projectRoot, true);
            var defaults = new[]
            {
                new ConfigValue("SupabaseId", ConfigType.Variable, "default", false),
                new ConfigValue("SupabaseHost", ConfigType.Variable, "default", false),
                new ConfigValue("SupabasePort", ConfigType.Variable, "default", false),
                new ConfigValue("SupabaseDatabasePassword", ConfigType.Variable, null, true),
                new ConfigValue("SupabaseAnonKey", ConfigType.Variable, "default", false),
                new ConfigValue("SupabaseServiceRoleKey", ConfigType.Variable, "default", false),
                new ConfigValue("SupabaseJwtKey", ConfigType.Variable, "dev_secret_jwt_key_local_only", false),
                new ConfigValue("AppName", ConfigType.Variable, project.Name, false),
                new ConfigValue("VITE_API_URL", ConfigType.Constant, "", false),
                new ConfigValue("VITE_ALLOW_SIGNUP", ConfigType.Constant, "true", false),
            };

            // Keys are (name, type) pairs, so the same name can appear once as a Variable and once
            // as a Constant.
            var merged = defaults.ToDictionary(m => (m.Name, m.Type), m => m);

            // Overlay local values onto defaults. For DB password we lock to null/secret.
            foreach (ConfigItemDto item in localConfigs)
            {
                var key = (item.Name, item.Type);
                // Whatever the local value, the database password becomes a secret entry with no
                // value. The name is compared case-insensitively.
                if (string.Equals(item.Name, "SupabaseDatabasePassword", StringComparison.OrdinalIgnoreCase))
                {
                    merged[key] = new ConfigValue("SupabaseDatabasePassword", ConfigType.Variable, null, isSecret: true);
                    continue;
                }

                // Known keys keep their default entry but take the local value. Unknown keys are
                // added as non-secret, with null turned into an empty string. Example: local
                // (AppName, Variable, "Shop") replaces the default project-name value, and local
                // (Foo, Constant, null) adds Foo with "".
                if (merged.ContainsKey(key)) merged[key].Value = item.Value;
                else merged[key] = new ConfigValue(item.Name, item.Type, item.Value ?? "", false);
            }

            // Update cloud project record so subsequent flows see config values
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("ProjectManager", "UpdateProjectConfigValues", new UpdateProjectConfigValuesRequestDto
            {
                ProjectId = project.Id,
                ConfigValues = merged.Values.Select(ConfigValueDto.FromEntity).ToList()
            });
        }

        /// <summary>
        /// Step 1, part two: sends the bundled deploy.yml to the cloud with one trailing newline. A
        /// missing template throws and fails step 1.
        /// </summary>
        private async Task ApplyUpdateDeployYmlMigration(ProjectFullDto project)
        {
            // Locate local template bundled in the application base directory
            string localDir = AppContext.BaseDirectory;
            string deployYmlPath = Path.Combine(localDir, "Templates", "deploy.yml");
            if (!File.Exists(deployYmlPath))
            {
                ILocalizer t = await _localizerFactory.CreateAsync();
                throw new FileNotFoundException(t.T(LocalStringKey.Migration_DeployYmlTemplateMissing), deployYmlPath);
            }

            string deployYmlContent = await File.ReadAllTextAsync(deployYmlPath);
            // Update cloud project so imports include the new deploy.yml file
            var req = new UpdateDeployYmlRequestDto { ProjectId = project.Id, DeployYmlContent = deployYmlContent.TrimEnd() + "\n" };
            await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("MigrationManager", "UpdateDeployYmlAsync", req);
        }

        /// <summary>
        /// Step 3 sends only the vite.config.ts template content with the project id; any result
        /// that is not a success fails the step.
        /// </summary>
        private async Task<bool> ApplyViteConfigAndPackageJsonMigrationV3(ProjectFullDto project)
        {
            string viteConfigContent = await LoadViteConfigTemplateContentAsync();

            OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "MigrationManager",
                "MigrateViteConfigAndPackageJsonAsync",
                new MigrateViteConfigAndPackageJsonRequestDto
                {
                    ProjectId = project.Id,
                    ViteConfigContent = viteConfigContent
                });

            if (result == null || !result.Success)
            {
                return false;
            }

            return true;
        }

        private async Task<string> LoadViteConfigTemplateContentAsync()
        {
            string templatePath = Path.Combine(AppContext.BaseDirectory, "Templates", "vite.config.ts");
            if (!File.Exists(templatePath))
            {
                ILocalizer t = await _localizerFactory.CreateAsync();
                throw new FileNotFoundException(t.T(LocalStringKey.Migration_ViteConfigTemplateMissing), templatePath);
            }

            string templateContent = await File.ReadAllTextAsync(templatePath);
            return templateContent.TrimEnd() + "\n";
        }

        /// <summary>
        /// Rebuilds each environment's config values from Supabase and Azure data, and stores the
        /// Azure publish profile and deployment token as project secrets. It then sends the whole
        /// project back with UpdateProjectInfo. It returns false, stopping the ladder, as soon as
        /// an environment lacks any of the three Supabase keys.
        /// </summary>
        private async Task<bool> ApplyEnvironmentConfigMigrationV2(ProjectFullDto project)
        {
            // With no environments there is nothing to rebuild, and the step succeeds.
            if (project.Environments == null || project.Environments.Count == 0)
            {
                return true;
            }

            // Get the project's Azure subscription
            ProjectProvisioningInfoDto? provisioningInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
                "ProjectManager",
                "GetProjectProvisioningInfoAsync",
                new ProjectIdDto { ProjectId = project.Id },
                requireAuthenticatedUser: false);
            // The same subscription id is used for every environment's Azure lookups.
            string? subscriptionId = provisioningInfo.AzureSubscriptionId;

            // Get user ID for Supabase token retrieval
            Guid userId = _userContextService.UserId ?? Guid.Empty;
            // Set by each environment that finishes. Since the empty case is handled above,
            // finishing the loop means it is true.
            var anyModified = false;

            foreach (var environment in project.Environments)
            {
                // The dictionary is rebuilt for each environment, starting from the project-level
                // values. Environment values then override them by name, so one environment's
                // values never carry over to the next. Step 1 keeps one entry per name and type, so a
                // name may appear twice (VITE_API_URL from .env and as a constant); the later one wins.
                var configValuesDict = project.ConfigValues.Select(ConfigValueDto => ConfigValueDto.ToEntity()).GroupBy(cv => cv.Name).ToDictionary(g => g.Key, g => g.Last());

                // Add environment-specific config values
                foreach (var ConfigValueDto in environment.ConfigValues.Select(ConfigValueDto => ConfigValueDto.ToEntity()))
                {
                    // Environment values replace project values of the same name, whatever their
                    // type.
                    configValuesDict[ConfigValueDto.Name] = ConfigValueDto;
                }

                // Environment Project ID → SupabaseId
                var supabaseId = environment.SupabaseProjectRef ?? string.Empty;

                // SupabaseId (Variable)
                configValuesDict["SupabaseId"] = new ConfigValue(
                    name: "SupabaseId",
                    type: ConfigType.Variable,
                    value: supabaseId,
                    isSecret: false);

                // SupabaseHost (Variable)
                configValuesDict["SupabaseHost"] = new ConfigValue(
                    name: "SupabaseHost",
                    type: ConfigType.Variable,
                    value: environment.SupabaseHost ?? string.Empty,
                    isSecret: false);

                // SupabasePort (Variable)
                configValuesDict["SupabasePort"] = new ConfigValue(
                    name: "SupabasePort",
                    type: ConfigType.Variable,
                    value: environment.SupabasePort ?? string.Empty,
                    isSecret: false);

                var supabaseAnonKey = string.Empty;
                var supabaseJwtKey = string.Empty;
                var supabaseServiceKey = string.Empty;
                // Keys are fetched only when the environment has a project ref and the user has a
                // stored personal access token. Otherwise all three stay empty and the guard below
                // fails the step.
                SupabasePatDto? patToken = SecureLocalStorage.GetSupabaseToken(userId.ToString());
                if (!string.IsNullOrWhiteSpace(environment.SupabaseProjectRef) && patToken != null && !string.IsNullOrWhiteSpace(patToken.Pat))
                {
                    SupabaseKeysDto? patKeys = await _supabaseEngine.GetSupabaseKeysAsync(userId.ToString(), environment.SupabaseProjectRef, false);
                    supabaseAnonKey = patKeys?.AnonKey ?? string.Empty;
                    supabaseJwtKey = patKeys?.JwtKey ?? string.Empty;
                    supabaseServiceKey = patKeys?.ServiceRoleKey ?? string.Empty;
                }
                // Final guard: if any value is still empty, do NOT mark environment migrated so it can retry later
                if (string.IsNullOrEmpty(supabaseAnonKey) || string.IsNullOrEmpty(supabaseJwtKey) || string.IsNullOrEmpty(supabaseServiceKey))
                {
                    // Returning here also skips the final UpdateProjectInfo call, so in-memory
                    // changes to earlier environments are not sent in this run. Secrets already
                    // stored for them by StoreProjectSecret stay stored, and the whole step runs
                    // again on the next attempt.
                    return false;
                }
                // From here the three keys are known to be non-empty; they are stored as plain
                // variables, not secrets.
                configValuesDict["SupabaseAnonKey"] = new ConfigValue(
                        name: "SupabaseAnonKey",
                        type: ConfigType.Variable,
                        value: supabaseAnonKey,
                        isSecret: false);

                configValuesDict["SupabaseJwtKey"] = new ConfigValue(
                    name: "SupabaseJwtKey",
                    type: ConfigType.Variable,
                    value: supabaseJwtKey,
                    isSecret: false);

                configValuesDict["SupabaseServiceRoleKey"] = new ConfigValue(
                    name: "SupabaseServiceRoleKey",
                    type: ConfigType.Variable,
                    value: supabaseServiceKey,
                    isSecret: false);

                // SupabaseDatabasePassword (Secret)
                configValuesDict["SupabaseDatabasePassword"] = new ConfigValue(
                    name: "SupabaseDatabasePassword",
                    type: ConfigType.Variable,
                    value: null,
                    isSecret: true);

                // Get App Service Publish Profile and API URL
                string appServicePublishProfile = string.Empty;
                var viteApiUrl = string.Empty;
                // Without an App Service name, both the publish profile and the API URL stay
                // empty, and VITE_API_URL is still written as an empty constant.
                if (!string.IsNullOrWhiteSpace(environment.AzureAppServiceName))
                {
                    AppServiceInfoDto? appServiceInfo = await _azureSdkAccessor.GetAppServiceInfoAsync(
                        subscriptionId,
                        project.AzureResourceGroupName,
                        environment.AzureAppServiceName);

                    appServicePublishProfile = appServiceInfo?.PublishProfileXml ?? string.Empty;
                    // EnsureHttpsUrl is applied to the App Service URL, or to an empty string when
                    // none is returned.
                    viteApiUrl = UrlUtility.EnsureHttpsUrl(appServiceInfo?.Url ?? string.Empty);
                }

                // Store App Service Publish Profile as project secret
                Guid? appServicePublishProfileId = null;
                if (!string.IsNullOrWhiteSpace(appServicePublishProfile))
                {
                    StoreProjectSecretResponseDto? publishProfileResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<StoreProjectSecretResponseDto>(
                        "ProjectManager",
                        "StoreProjectSecret",
                        new StoreProjectSecretRequestDto
                        {
                            ProjectId = project.Id,
                            SecretValue = appServicePublishProfile,
                            Name = $"{environment.AzureAppServiceName} Publish Profile",
                            Description = $"App Service Publish Profile XML for {environment.AzureAppServiceName} in {project.AzureResourceGroupName}."
                        });

                    // The secret id goes onto the environment only when storing succeeds; the
                    // profile XML itself is never put into config values.
                    if (publishProfileResult != null && publishProfileResult.Success)
                    {
                        appServicePublishProfileId = publishProfileResult.SecretId;
                        environment.AzureAppServicePublishProfileId = appServicePublishProfileId.Value;
                    }
                }

                // VITE_API_URL from the App Service URL
                configValuesDict["VITE_API_URL"] = new ConfigValue(
                    name: "VITE_API_URL",
                    type: ConfigType.Constant,
                    value: viteApiUrl,
                    isSecret: false);

                // Get Static Web App Deployment Token and store as secret
                string staticWebAppDeploymentToken = string.Empty;
                if (!string.IsNullOrWhiteSpace(environment.AzureStaticWebAppName))
                {
                    StaticWebAppInfoDto? staticWebAppInfo = await _azureSdkAccessor.GetStaticWebAppInfoAsync(
                        subscriptionId,
                        project.AzureResourceGroupName,
                        environment.AzureStaticWebAppName);

                    staticWebAppDeploymentToken = staticWebAppInfo?.DeploymentToken ?? string.Empty;
                }

                // Store Static Web App Deployment Token as project secret
                Guid? staticWebAppDeploymentTokenId = null;
                // Same pattern for the Static Web App deployment token: store it as a project
                // secret and keep only its id on the environment.
                if (!string.IsNullOrWhiteSpace(staticWebAppDeploymentToken))
                {
                    StoreProjectSecretResponseDto? deploymentTokenResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<StoreProjectSecretResponseDto>(
                        "ProjectManager",
                        "StoreProjectSecret",
                        new StoreProjectSecretRequestDto
                        {
                            ProjectId = project.Id,
                            SecretValue = staticWebAppDeploymentToken ?? string.Empty,
                            Name = $"{environment.AzureStaticWebAppName} Deployment Token",
                            Description = $"Azure Static Web App Deployment Token for {environment.AzureStaticWebAppName} in {project.AzureResourceGroupName}."
                        });

                    if (deploymentTokenResult != null && deploymentTokenResult.Success)
                    {
                        staticWebAppDeploymentTokenId = deploymentTokenResult.SecretId;
                        environment.AzureStaticWebAppDeploymentTokenId = staticWebAppDeploymentTokenId.Value;
                    }
                }

                // The environment's config list is replaced by the merged dictionary. This changes
                // the fetched project object, which is exactly what UpdateProjectInfo sends below.
                environment.ConfigValues = configValuesDict.Values.Select(ConfigValueDto.FromEntity).ToList();
                anyModified = true;
            }
            // The whole project, with every environment edited above, is sent in one call. Its
            // result is not checked, so only an exception fails the step here.
            if (anyModified)
            {
                // For cloud sync
                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager",
                    "UpdateProjectInfo",
                    project);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Step 4 does no work and always succeeds.
        /// </summary>
        private async Task<bool> ApplyBackfillAzureSecretsMigrationV4(ProjectFullDto project)
        {
            return true;
        }

        /// <summary>
        /// Fills in a missing Azure tenant for the workspace. If the project has a subscription but
        /// no tenant, it searches the user's tenants for one that lists that subscription and saves
        /// the pair on the workspace. Otherwise it succeeds without changes.
        /// </summary>
        private async Task<bool> ApplyBackfillAzureTenantAndTokensMigrationV5(ProjectFullDto project)
        {
            var provisioningInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectProvisioningInfoDto>(
                "ProjectManager",
                "GetProjectProvisioningInfoAsync",
                new ProjectIdDto { ProjectId = project.Id },
                requireAuthenticatedUser: false);

            if (provisioningInfo == null)
            {
                // Missing provisioning info is treated as nothing to fix.
                return true;
            }

            var hasSub = !string.IsNullOrWhiteSpace(provisioningInfo.AzureSubscriptionId);
            var isTenantMissingOnWorkspace = string.IsNullOrWhiteSpace(provisioningInfo.AzureTenantId);
            if (hasSub && isTenantMissingOnWorkspace)
            {
                // Try to find matching tenant silently using common tenant token
                bool foundTenant = false;
                try
                {
                    // The token and tenant listing share one try, and each tenant's subscription
                    // query has its own, so one unreachable tenant does not stop the search. Any
                    // error, including a missing user id, just leaves foundTenant false.
                    var (commonToken, _) = await _azureSdkAccessor.GenerateAccessTokenForTenant(_userContextService.UserId.Value, provisioningInfo.AzureTenantId);
                    var tenants = await _azureSdkAccessor.GetTenantsAsync(commonToken);
                    foreach (var t in tenants)
                    {
                        try
                        {
                            var subs = await _azureSdkAccessor.GetSubscriptionsAsync(t.TenantId);
                            // Subscription ids are compared case-insensitively. The first matching
                            // tenant is saved and the search stops.
                            if (subs.Any(s => string.Equals(s.SubscriptionId, provisioningInfo.AzureSubscriptionId!, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Update workspace record
                                var setReq = new SetAzureSubscriptionOnWorkspaceRequestDto
                                {
                                    WorkspaceId = provisioningInfo.WorkspaceId,
                                    AzureSubscriptionId = provisioningInfo.AzureSubscriptionId!,
                                    AzureTenantId = t.TenantId
                                };
                                await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>("WorkspaceManager", "SetAzureSubscriptionOnWorkspaceAsync", setReq);
                                foundTenant = true;
                                break;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                // When no tenant matches, the re-auth fields are set and false stops the ladder.
                // CheckAndApplyMigrationsAsync then returns the re-auth response instead of a step
                // failure.
                if (!foundTenant)
                {
                    _azureReauthRequired = true;
                    _reauthWorkspaceId = provisioningInfo.WorkspaceId;
                    _reauthSubscriptionId = provisioningInfo.AzureSubscriptionId!;
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Skips the cloud call when the local vite.config.ts already contains either marker
        /// string. If the local file is missing, the template is still sent. Any exception,
        /// including a missing template, becomes false with no recorded reason.
        /// </summary>
        private async Task<bool> ApplyViteRestartPluginMigrationV7(ProjectFullDto project)
        {
            // Switch this project's vite.config.ts to the latest template,
            // which includes the 'restart-on-deps-change' plugin that invokes server.restart().
            try
            {
                string projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);
                string viteConfigPath = Path.Combine(projectRoot, "react-app", "vite.config.ts");

                // If the existing file already has our plugin, no-op
                if (File.Exists(viteConfigPath))
                {
                    string existing = await File.ReadAllTextAsync(viteConfigPath);
                    if (existing.Contains("restart-on-deps-change") || existing.Contains("server.restart()"))
                    {
                        return true;
                    }
                }

                // Uses the same cloud method as step 3, sending the current bundled template.
                string viteConfigContent = await LoadViteConfigTemplateContentAsync();

                OperationResultDto? result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "MigrationManager",
                    "MigrateViteConfigAndPackageJsonAsync",
                    new MigrateViteConfigAndPackageJsonRequestDto
                    {
                        ProjectId = project.Id,
                        ViteConfigContent = viteConfigContent
                    });

                return result != null && result.Success;
            }
            catch
            {
                return false;
            }
        }

        // ───────────── Helpers ─────────────

        private static int ParseCount(string msg, string key)
        {
            // Finds the first occurrence of key and reads the digits right after it. Example: key
            // "narratives updated=" in "narratives updated=12;" gives 12. A missing key, no digits
            // after it ("=x"), or a number too large for int all give 0. A minus sign is not read,
            // so "=-4" gives 0.
            int idx = msg.IndexOf(key, StringComparison.Ordinal);
            if (idx < 0)
            {
                return 0;
            }

            idx += key.Length;
            int end = idx;
            while (end < msg.Length && char.IsDigit(msg[end]))
            {
                end++;
            }

            string numStr = msg.Substring(idx, end - idx);
            if (!int.TryParse(numStr, out int n))
            {
                return 0;
            }

            return n;
        }

        /// <summary>
        /// True when a Watch element in any namespace (local name compared case-insensitively) has
        /// an Include equal to target, also compared case-insensitively. A document without a root
        /// returns false.
        /// </summary>
        internal static bool HasWatch(System.Xml.Linq.XDocument doc, string target)
        {
            System.Xml.Linq.XElement? root = doc.Root;
            if (root == null)
            {
                return false;
            }

            return root.Descendants()
                       .Where(e => string.Equals(e.Name.LocalName, "Watch", StringComparison.OrdinalIgnoreCase))
                       .Any(e => string.Equals((string?)e.Attribute("Include"), target, StringComparison.OrdinalIgnoreCase));
        }
    }
}
