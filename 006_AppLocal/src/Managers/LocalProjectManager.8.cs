/*
 * Drives an environment deployment as a stream of progress snapshots for a caller to consume. A
 * start request goes to the cloud ProjectManager, and its response supplies the branch, run, task,
 * version and commit identifiers that later steps use. Electron desktop projects then check out
 * the deployed branch, install Node dependencies if needed and run an npm packaging script into a
 * per-environment release folder, finishing without any cloud status polling. Other projects poll
 * the cloud deployment status every five seconds until it completes or the wait budget expires.
 * Each step is added to one shared progress object, and every change is yielded through Clone,
 * CloneWithFatalError or CloneWithCompleted.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using App.ServiceInvoker.Interfaces;
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Managers
{
    public partial class LocalProjectManager: IManagerService
    {
        /// <summary>
        /// Streams environment deployment progress: starts the deployment in the cloud, then either builds the desktop
        /// artifact locally (desktop projects) or polls cloud <c>ProjectManager.GetDeploymentStatusAsync</c> until the
        /// workflow reports a terminal result.
        /// </summary>
        public async IAsyncEnumerable<EnvironmentOperationProgressDto> DeployEnvironmentProgressOverAnnotatedPushAsync(DeployEnvironmentLocalRequestDto request)
        {
            // The localizer is created once per call and used for every step name and error
            // message in the stream.
            var localizer = await _localizerFactory.CreateAsync();
            var progress = new EnvironmentOperationProgressDto
            {
                Steps = new List<EnvironmentOperationStepDto>()
            };

            // The project is loaded before anything is yielded. Its Flavor decides the desktop
            // path, and its Environments are searched during the desktop build.
            var project = await GetProjectByIdAsync(request.ProjectId);

            // These start as the request's values, or null, and are overwritten from the start
            // response, so status polling sends the identifiers the server returned.
            string? deployBranchName = null;
            var runId = (string?)null;
            var taskId = request.TaskId;
            var versionId = request.VersionId;
            var versionNumber = (int?)null;
            var commitSha = request.ExpectedCommitSha;

            progress.EnvironmentName = request.EnvironmentName;
            // True only when Flavor is present and IsDesktopElectron is true; a null Flavor takes
            // the cloud polling path.
            var isWindowsDeliveryProject = project.Flavor?.IsDesktopElectron == true;

            var deployStep = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepStartingDeployment),
                IsCompleted = false
            };
            progress.Steps.Add(deployStep);
            // The first snapshot holds one incomplete step, so the consumer can show progress
            // before the cloud call returns.
            yield return progress.Clone();

            try
            {
                var deployResponse = await _cloudServiceAccessor.InvokeCloudMethodAsync<StartDeployEnvironmentResponseDto>(
                    "ProjectManager",
                    "StartDeployEnvironmentAsync",
                    new DeployEnvironmentServerRequestDto
                    {
                        ProjectId = request.ProjectId,
                        EnvironmentName = request.EnvironmentName,
                        TaskId = request.TaskId,
                        VersionId = request.VersionId,
                        ExpectedCommitSha = request.ExpectedCommitSha,
                        RequestId = request.RequestId
                    });

                // A null response and Success false are treated alike, and the server Message is
                // preferred over the generic text.
                if (deployResponse is null || !deployResponse.Success)
                {
                    deployStep.ErrorMessage = deployResponse?.Message ?? localizer.T(LocalStringKey.Project_FailedToStartDeployment);
                }
                else
                {
                    deployStep.IsCompleted = true;
                    deployBranchName = deployResponse.BranchName;
                    runId = deployResponse.RunId;
                    taskId = deployResponse.TaskId;
                    versionId = deployResponse.VersionId;
                    versionNumber = deployResponse.VersionNumber;
                    commitSha = deployResponse.CommitSha;
                }
            }
            catch (Exception ex)
            {
                // Failures where no HTTP response arrived (an HttpRequestException without a
                // status code), a cancelled task or an I/O error get the localized connection-lost
                // text; any other exception shows its own message.
                deployStep.ErrorMessage = (ex is HttpRequestException { StatusCode: null } or TaskCanceledException or IOException)
                    ? localizer.T(LocalStringKey.Project_DeploymentStartConnectionLost)
                    : ex.Message;
            }

            // Yielded in both outcomes so the step's final state is visible before a possible
            // fatal snapshot.
            yield return progress.Clone();

            // ErrorMessage is the only failure signal here: if either branch above set it, the
            // stream ends with a fatal snapshot and nothing else runs.
            if (!string.IsNullOrWhiteSpace(deployStep.ErrorMessage))
            {
                yield return progress.CloneWithFatalError(deployStep.ErrorMessage ?? localizer.T(LocalStringKey.Project_FailedToStartDeployment));
                yield break;
            }

            EnvironmentOperationStepDto? desktopBuildStep = null;
            if (isWindowsDeliveryProject)
            {
                desktopBuildStep = new EnvironmentOperationStepDto
                {
                    StepName = localizer.T(LocalStringKey.Project_StepBuildingDesktopArtifact),
                    IsCompleted = false
                };
                progress.Steps.Add(desktopBuildStep);
                yield return progress.Clone();

                try
                {
                    // A successful start without a branch name cannot be built, so it is reported
                    // as a start failure inside the build step.
                    if (string.IsNullOrWhiteSpace(deployBranchName))
                    {
                        throw new Exception(localizer.T(LocalStringKey.Project_FailedToStartDeployment));
                    }

                    // The environment is looked up case-insensitively by the returned branch name,
                    // while the error text names the requested environment.
                    var desiredEnv = project.Environments.FirstOrDefault(e =>
                        string.Equals(e.Name, deployBranchName, StringComparison.OrdinalIgnoreCase));

                    if (desiredEnv is null)
                    {
                        throw new Exception(string.Format(localizer.T(LocalStringKey.Project_EnvironmentNotFound), request.EnvironmentName));
                    }

                    var userInfo = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserInfoDto>(
                        "UserManager",
                        "GetUserInfoAsync",
                        new GetUserInfoRequestDto());

                    var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);

                    // This requires a signed-in user, because a null UserId makes .Value throw,
                    // and the catch below turns that into the build step's error. The checkout is
                    // prepared with the token that WithValidGitPassword passes to the delegate.
                    var buildCheckout = await _sourceControlEngine.WithValidGitPassword<LocalGitRepositoryAccessor.DeploymentBuildCheckout>(
                        _userContextService.UserId!.Value,
                        async pat => await PrepareDeploymentBuildCheckoutAsync(project, desiredEnv, userInfo, projectRoot, pat!));

                    try
                    {
                        var reactAppDir = Path.Combine(buildCheckout.RepoPath, "react-app");
                        // Install runs only when NeedsInstall says so, and its out value is
                        // discarded. A failed install uses stderr as the error, or the generic
                        // build-failure text when stderr is blank.
                        if (NodeProcessAccessor.NeedsInstall(reactAppDir, out _, localizer))
                        {
                            var installExit = await NodeProcessAccessor.EnsureDependenciesInstalledAsync(reactAppDir, CancellationToken.None);

                            if (!installExit.Success)
                            {
                                throw new Exception(string.IsNullOrWhiteSpace(installExit.Stderr)
                                    ? localizer.T(LocalStringKey.Project_FailedToBuildDesktopArtifact)
                                    : installExit.Stderr);
                            }
                        }

                        var envNameForPath = NameNormalizer.ToSafeName(request.EnvironmentName);
                        // Output goes under the local project root rather than the checkout's
                        // RepoPath. Backslashes become forward slashes inside the quoted argument.
                        var outputDir = Path.Combine(projectRoot, "react-app", "release", envNameForPath).Replace('\\', '/');
                        // For example, an environment whose safe name is staging produces
                        // --config.directories.output="<project root>/react-app/release/staging".
                        var outputArgument = $"--config.directories.output=\"{outputDir}\"";

                        // Windows builds the portable target and macOS the mac target. Any other
                        // OS throws, and that becomes the step's error.
                        var platform = OperatingSystem.IsWindows()
                            ? "dist:portable"
                            : OperatingSystem.IsMacOS()
                                ? "dist:mac"
                                : throw new Exception("Desktop artifact builds are only supported on Windows and macOS.");

                        // npm forwards the arguments after "--" to the script, so the output
                        // override reaches the packaging command.
                        var buildExit = await NodeProcessAccessor.RunNpmCommandAsync(
                            reactAppDir,
                            $"run {platform} -- {outputArgument}",
                            CancellationToken.None,
                            localizer: localizer);

                        if (!buildExit.Success)
                        {
                            // Stdout and stderr are both kept, with blank ones dropped, and joined
                            // by newlines. If both are blank the message is empty and the catch
                            // falls back to the generic text.
                            throw new Exception(string.Join("\n", new[] { buildExit.Stdout, buildExit.Stderr }
                                .Where(static s => !string.IsNullOrWhiteSpace(s))));
                        }

                        desktopBuildStep.IsCompleted = true;
                    }
                    finally
                    {
                        // Runs on success and on any failure once the checkout exists, so the
                        // checkout is disposed before the step result is yielded.
                        DisposeBuildCheckout(buildCheckout);
                    }
                }
                catch (Exception ex)
                {
                    // Every failure in the build, including the guards above, ends here as the
                    // step's ErrorMessage instead of escaping the iterator.
                    desktopBuildStep.ErrorMessage = string.IsNullOrWhiteSpace(ex.Message)
                        ? localizer.T(LocalStringKey.Project_FailedToBuildDesktopArtifact)
                        : ex.Message;
                }

                yield return progress.Clone();

                // A non-null result is the failure text, and the stream then ends with a fatal
                // snapshot.
                var desktopBuildFailure = DesktopBuildFailure(desktopBuildStep, localizer.T(LocalStringKey.Project_FailedToBuildDesktopArtifact));
                if (desktopBuildFailure is not null)
                {
                    yield return progress.CloneWithFatalError(desktopBuildFailure);
                    yield break;
                }

                desktopBuildStep = null;
            }

            // Desktop projects get here only after a successful build, and they finish without
            // polling cloud deployment status.
            if (isWindowsDeliveryProject)
            {
                yield return progress.CloneWithCompleted();
                yield break;
            }

            var effectiveDeployStep = new EnvironmentOperationStepDto
            {
                StepName = localizer.T(LocalStringKey.Project_StepDeployingEnvironment),
                IsCompleted = false
            };
            progress.Steps.Add(effectiveDeployStep);
            yield return progress.Clone();

            // Both the branch and the run id are needed to query status. If either is missing
            // despite a successful start, the stream fails right away.
            if (string.IsNullOrWhiteSpace(deployBranchName) || string.IsNullOrWhiteSpace(runId))
            {
                effectiveDeployStep.ErrorMessage = localizer.T(LocalStringKey.Project_FailedToStartDeployment);
                yield return progress.Clone();
                yield return progress.CloneWithFatalError(effectiveDeployStep.ErrorMessage);
                yield break;
            }

            var queuePollInterval = TimeSpan.FromSeconds(5);
            // The budget decides when polling stops. It starts at the current UTC time and is fed
            // each workflow status below.
            var deploymentWaitBudget = new DeploymentWaitBudget(DateTime.UtcNow);
            var baseStepName = effectiveDeployStep.StepName;
            // Transient status errors stay hidden until two occur in a row. The first failure sets
            // the count to 1 and shows nothing; the second sets it to 2 and shows the error. Any
            // response resets the count to 0.
            const int maxConsecutiveStatusErrors = 2;
            var consecutiveStatusErrors = 0;
            while (!deploymentWaitBudget.HasExpired(DateTime.UtcNow))
            {
                GetDeploymentStatusResponseDto? statusResponse = null;
                string? statusError = null;
                var hadFatalError = false;

                try
                {
                    statusResponse = await _cloudServiceAccessor.InvokeCloudMethodAsync<GetDeploymentStatusResponseDto>(
                        "ProjectManager",
                        "GetDeploymentStatusAsync",
                        new GetDeploymentStatusRequestDto
                        {
                            ProjectId = request.ProjectId,
                            EnvironmentName = request.EnvironmentName,
                            BranchName = deployBranchName,
                            RunId = runId,
                            TaskId = taskId,
                            VersionId = versionId,
                            VersionNumber = versionNumber,
                            CommitSha = commitSha
                        });
                }
                catch (Exception ex)
                {
                    // A UserFacingException keeps its own message and is shown at once; other
                    // exceptions show the generic status-check text. The delay sits here because
                    // the error path below continues without waiting.
                    hadFatalError = ex is UserFacingException;
                    statusError = hadFatalError
                        ? ex.Message
                        : localizer.T(LocalStringKey.Project_DeploymentStatusCheckFailed);
                    await Task.Delay(queuePollInterval);
                }

                if (!string.IsNullOrWhiteSpace(statusError))
                {
                    consecutiveStatusErrors++;
                    // Showing the error does not stop polling. The loop keeps trying until a
                    // response arrives or the budget expires.
                    if (consecutiveStatusErrors >= maxConsecutiveStatusErrors || hadFatalError)
                    {
                        effectiveDeployStep.ErrorMessage = statusError;
                        yield return progress.Clone();
                    }

                    continue;
                }

                consecutiveStatusErrors = 0;

                // A null response still counts as a response for the error counter, but it is
                // shown as an unknown status and retried after the interval.
                if (statusResponse is null)
                {
                    effectiveDeployStep.ErrorMessage = localizer.T(LocalStringKey.Project_DeploymentStatusUnknown);
                    yield return progress.Clone();
                    await Task.Delay(queuePollInterval);
                    continue;
                }

                if (!statusResponse.Completed)
                {
                    // The budget gets the current workflow status so it can track queued time.
                    // While the run is queued the step shows the waiting-for-build-machine text;
                    // otherwise the original name is restored.
                    deploymentWaitBudget.Observe(statusResponse.WorkflowStatus?.Status, DateTime.UtcNow);
                    effectiveDeployStep.StepName = deploymentWaitBudget.IsQueued
                        ? localizer.T(LocalStringKey.Project_StepWaitingForBuildMachine)
                        : baseStepName;
                    // Clears any error shown by earlier failed polls, now that a status was read.
                    effectiveDeployStep.ErrorMessage = null;
                    yield return progress.Clone();
                    await Task.Delay(queuePollInterval);
                    continue;
                }

                // The queued name is reset before the final outcome is shown.
                effectiveDeployStep.StepName = baseStepName;

                if (statusResponse.Success)
                {
                    effectiveDeployStep.IsCompleted = true;
                    effectiveDeployStep.ErrorMessage = null;
                    yield return progress.Clone();

                    try
                    {
                        // The project is reloaded so the custom-domain fields are read again after
                        // the deployment finished.
                        var refreshedProject = await GetProjectByIdAsync(request.ProjectId);
                        var projectEnv = refreshedProject.Environments.FirstOrDefault(e =>
                            string.Equals(e.Name, request.EnvironmentName, StringComparison.OrdinalIgnoreCase));

                        // Auth configuration runs only when an environment with the requested name
                        // is found and its primary custom domain is set and DNS-verified.
                        if (projectEnv is not null &&
                            projectEnv.PrimaryCustomDomainDnsVerified &&
                            !string.IsNullOrWhiteSpace(projectEnv.PrimaryCustomDomain))
                        {
                            await ConfigureSupabaseAuthForEnvironmentCustomDomainAsync(new ConfigureSupabaseAuthForCustomDomainRequestDto
                            {
                                ProjectId = request.ProjectId,
                                EnvironmentName = request.EnvironmentName,
                                CustomDomain = projectEnv.PrimaryCustomDomain
                            });
                        }
                    }
                    catch
                    {
                        // Best-effort: do not fail deployment completion for Supabase custom-domain config errors.
                    }

                    // Completion is yielded whether or not the domain configuration succeeded.
                    yield return progress.CloneWithCompleted();
                    yield break;
                }

                // A completed but unsuccessful run shows the server message, or the generic
                // start-failure text if there is none.
                effectiveDeployStep.ErrorMessage = statusResponse.Message ?? localizer.T(LocalStringKey.Project_FailedToStartDeployment);
                yield return progress.Clone();
                yield return progress.CloneWithFatalError(effectiveDeployStep.ErrorMessage);
                yield break;
            }

            // Reached only when the budget expires. The message reports a queue timeout if the
            // last observed state was queued, and a general deployment timeout otherwise.
            effectiveDeployStep.StepName = baseStepName;
            effectiveDeployStep.ErrorMessage = localizer.T(deploymentWaitBudget.IsQueued
                ? LocalStringKey.Project_DeploymentQueueTimeout
                : LocalStringKey.Project_DeploymentTimeout);
            yield return progress.Clone();
            yield return progress.CloneWithFatalError(effectiveDeployStep.ErrorMessage);
        }
    }
}
