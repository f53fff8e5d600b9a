/*
 * Runs local git work for task branches, version branches and main, and links it to cloud services
 * for remote repositories, task lookup, passwords and thread messages. Each git call goes through
 * WithValidGitPassword, which takes the user's stored password or resets it in the cloud, and
 * retries once if the login is rejected. Failed task branch operations can be routed to the task
 * that owns a blocking branch, or can add a conflict report to a diagnostics thread. Starter kit
 * files are copied into a repo by a filtered recursive copy, and a polling loop waits until a new
 * remote repo accepts the user's credentials.
 */
using System.Net.Http.Json;
using System.Text;
using Contracts.Dto;
using Serilog;
using System.Security.Cryptography;
using Contracts.Domain.Enums;
using Contracts.Dto.Chat;
using Contracts.Dto.LocalGit;
using App.Local.Utilities;
using App.Local.Accessors;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using System.Net.Sockets;
using Contracts.Dto.Tasks;
using Serilog.Extensions.Hosting;

namespace App.Local.Engines
{
    public class SourceControlEngine
    {
        /// <summary>
        /// Git accessor whose calls are synchronous and are made inside the password callbacks, so
        /// every such call may run twice when a password refresh triggers a retry.
        /// </summary>
        private readonly LocalGitRepositoryAccessor _git;
        private readonly CloudServiceAccessor _cloudServiceAccessor;
        /// <summary>
        /// Configuration that supplies the default starter kit path and the host URL used to build
        /// remote repo addresses.
        /// </summary>
        private readonly LocalAppConfiguration _config;
        private readonly LocalUserContextService _userContextService;
        private readonly LocalizerFactory _localizerFactory;

        /// <summary>
        /// Dependencies are stored as given; no call is made here, so nothing is checked until a
        /// method first uses them.
        /// </summary>
        public SourceControlEngine(
            LocalGitRepositoryAccessor gitAccessor,
            CloudServiceAccessor cloudServiceAccessor,
            LocalAppConfiguration config,
            LocalUserContextService userContextService,
            LocalizerFactory localizerFactory)
        {
            _git = gitAccessor;
            _cloudServiceAccessor = cloudServiceAccessor;
            _config = config;
            _userContextService = userContextService;
            _localizerFactory = localizerFactory;
        }

        /// <summary>
        /// Agent instructions included in the conflict summary (<see cref="CreateConflictSystemMessageFromGitResult"/>).
        /// </summary>
        private const string CommonAgentInstructions = @"Agent instructions:
- FIRST: Tell the user, in non-technical (non-git) language, that there are conflicting updates that must be reconciled before work can continue.
- Ask the user for permission to reconcile those updates in this instance (they can say yes/no).
- Do NOT suggest git commands the agent cannot run (commit/push/pull/stash).
- Work only by editing files in the working tree.
- If this is a merge conflict: inspect the repo's conflict list and open those exact files; do not rely on a blind search.
- After you have the user's permission: propose precise file edits to resolve conflicts and remove markers.
- If the issue is not resolvable purely by file edits (e.g., rebase-in-progress, detached HEAD, untracked blocking), state exactly what is blocking and what the user must do in git.";

        /// <summary>
        /// How the conflicted files must be handled, included in the conflict summary
        /// (<see cref="CreateConflictSystemMessageFromGitResult"/>).
        /// Conflicts are resolved writing each file back with the agent's file editing tools, never with git.
        /// </summary>
        private const string ConflictResolutionRules = @"- A file counts as resolved only once its conflict markers are gone AND you have written it with your file editing tools. Reading a file does not resolve it.
- A listed file can look clean without being resolved. Files listed as ""Not merged by Studio"" hold only your own version, and the other side's change is missing. Never write one of those back on your own, even if the person says they fixed everything: ask them how to combine the two versions (or whether to keep only yours), and write only what they decide.
- If the person says they already fixed files outside Studio, write back only the files they say they fixed, never one listed as ""Not merged by Studio"": read each one's current content and write it back exactly as it is, unchanged, with your file editing tools. Don't re-merge it or restore your own version; their fix may keep the other side. If one of those files still has conflict markers, tell them instead of writing it.
- For a file marked as deleted on one side, ask the user whether to keep it (write it with your file editing tools) or remove it (delete it with your file tools).
- Never tell the user the conflicts are resolved, reconciled or ready to retry until you have written (or deleted) every file listed above with your file tools. If you only read them, say they still need to be written.";

        /// <summary>
        /// Builds the diagnostics/system message appended to the thread timeline for git conflicts.
        /// </summary>
        private static string CreateConflictSystemMessageFromGitResult(
            string operationDisplayName,
            string branchName,
            LocalGitOperationResultDto gitResult,
            IReadOnlyCollection<string> notMergedByStudio)
        {
            // A missing Conflict or file list gives an empty string, and entries with a blank path
            // are dropped. Stages follow git's index layout (1 base, 2 ours, 3 theirs): a file
            // with the base and exactly one side was deleted on the other side. Example: HasStage1
            // true, HasStage2 true, HasStage3 false gives "a.txt (deleted on one side)", while all
            // three stages give plain "a.txt".
            var files = string.Join(", ",
                (gitResult.Conflict?.Files ?? new List<LocalGitConflictFileDto>())
                .Where(f => !string.IsNullOrWhiteSpace(f.Path))
                .Select(f => f.HasStage1 && (f.HasStage2 != f.HasStage3)
                    ? f.Path + " (deleted on one side)"
                    : f.Path));
            // A blank or whitespace UserMessage is replaced by the fixed GIT_CONFLICT guidance, so
            // the report always carries a user-facing line.
            var message = string.IsNullOrWhiteSpace(gitResult.UserMessage)
                ? "GIT_CONFLICT: Conflicting updates were detected. Resolve conflicts in the listed files, then retry."
                : gitResult.UserMessage;

            // The report is built in a fixed order: header, branch, guidance, result kind, the
            // shared agent instructions, the conflicted files, then the rules. The "Not merged by
            // Studio" line is added only when that collection is non-empty, so the rules that
            // refer to it can point at a line that is absent.
            return
                $"{operationDisplayName}: git conflicts\n" +
                $"Branch: {branchName}\n" +
                $"User-facing guidance: {message}\n" +
                $"ResultKind: {gitResult.Kind}\n\n" +
                CommonAgentInstructions + "\n" +
                "- Files still in conflict (unmerged in Git or still containing conflict markers): " + files + "\n" +
                (notMergedByStudio.Count > 0
                    ? "- Not merged by Studio (only your version is in the file; the other change is missing): " + string.Join(", ", notMergedByStudio) + "\n"
                    : string.Empty) +
                ConflictResolutionRules;
        }

        /// <summary>
        /// Appends a diagnostics system message to the user's activity stream thread (best-effort).
        /// </summary>
        public async Task TryAppendSystemMessageAsync(Guid threadId, string content)
        {
            // An empty thread id is the default value of the callers' diagnosticsThreadId
            // parameter, so callers that pass no thread send nothing to the cloud.
            if (threadId == Guid.Empty)
                return;
            if (string.IsNullOrWhiteSpace(content))
                return;

            try
            {
                // The response is discarded; success and failure look the same to the caller.
                await _cloudServiceAccessor.InvokeCloudMethodAsync<AddSystemMessageToThreadResponseDto>(
                    areaName: "ThreadRunnerManager",
                    methodName: "AppendSystemMessage",
                    param: new AddSystemMessageToThreadRequestDto
                    {
                        ThreadId = threadId.ToString(),
                        Content = content
                    },
                    considerResponseIsEmptyAnError: false,
                    showInputValidationErrorMessage: false);
            }
            catch
            {
                // Best-effort only.
            }
        }

        /// <summary>
        /// Adds a conflict report only for results of kind Conflict, so a failure of any other kind
        /// is silently skipped even when a thread id is given.
        /// </summary>
        public async Task TryAppendConflictSystemMessageAsync(
            Guid threadId,
            string operationDisplayName,
            string branchName,
            LocalGitOperationResultDto gitResult,
            string? repoPath = null)
        {
            if (threadId == Guid.Empty)
                return;
            if (gitResult == null)
                return;
            if (gitResult.Kind != LocalGitOperationResultKind.Conflict)
                return;

            // With no repo path there is no local lookup, and the report leaves out the "Not
            // merged by Studio" line.
            var notMergedByStudio = repoPath is null
                ? new List<string>()
                : _git.GetConflictedPathsNotMergedByStudio(repoPath);

            var content = CreateConflictSystemMessageFromGitResult(
                operationDisplayName,
                branchName,
                gitResult,
                notMergedByStudio);
            await TryAppendSystemMessageAsync(threadId, content);
        }

        public void CopyStarterKitToRepo(string targetRepoDirectory)
        {
            // A null override makes the copy use the configured starter kit path.
            CopyStarterKitToRepo(targetRepoDirectory, null);
        }

        public void CopyStarterKitToRepo(string targetRepoDirectory, string? starterKitPathOverride)
        {
            // Directory names are matched by name alone, case-insensitively and at every depth, so
            // "Bin" or a nested "node_modules" is skipped together with all of its contents.
            var excludedDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".git",
                "node_modules",
                "bin",
                "obj",
                ".next",
                ".turbo",
                "dist",
                ".cache"
            };
            var excludedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".DS_Store",
                "Thumbs.db"
            };

            // A null, empty or whitespace-only override falls back to the configured path.
            var starterKitPath = string.IsNullOrWhiteSpace(starterKitPathOverride)
                ? _config.StarterKitPath
                : starterKitPathOverride;
            // With overwrite set, kit files replace same-named files in the target. Files that
            // exist only in the target are left in place, because nothing is deleted.
            CopyDirectoryFiltered(starterKitPath, targetRepoDirectory, excludedDirs, excludedFiles, overwrite: true);
        }

        /// <summary>
        /// Copies depth-first: the files of each level first, then one recursive call for each
        /// subdirectory that is not excluded, building the same relative layout under destDir.
        /// </summary>
        private void CopyDirectoryFiltered(
                    string sourceDir,
                    string destDir,
                    HashSet<string> excludedDirs,
                    HashSet<string> excludedFiles,
                    bool overwrite)
        {
            // A localizer is created on every level of the recursion, although it is used only for
            // the missing-source error.
            var localizer = _localizerFactory.Create();
            var dir = new DirectoryInfo(sourceDir);
            // In practice this fires only for the top-level source, because subdirectories come
            // from enumerating a directory that exists.
            if (!dir.Exists)
                throw new DirectoryNotFoundException(
                    string.Format(localizer.T(LocalStringKey.SourceControl_SourceDirectoryNotFound), sourceDir));

            // Creating a directory that already exists does nothing, so copying into an existing
            // repo folder works.
            Directory.CreateDirectory(destDir);

            foreach (var file in dir.GetFiles())
            {
                if (excludedFiles.Contains(file.Name))
                    continue;

                var targetPath = Path.Combine(destDir, file.Name);
                // If overwrite is false and the target file exists, CopyTo throws and the copy
                // stops partway, leaving the files already copied.
                file.CopyTo(targetPath, overwrite);
            }

            foreach (var subDir in dir.GetDirectories())
            {
                if (excludedDirs.Contains(subDir.Name))
                    continue;

                var newDestDir = Path.Combine(destDir, subDir.Name);
                CopyDirectoryFiltered(subDir.FullName, newDestDir, excludedDirs, excludedFiles, overwrite);
            }
        }

        public async Task<CreateRepositoryResultDto> CreateRemoteRepoAsync(CreateRepoRequestDto req)
        {
            // The cloud result is returned as received, with no success check here; callers must
            // inspect it.
            var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<CreateRepositoryResultDto>(
                "ProjectManager",
                "CreateRemoteRepoAsync",
                req,
                considerResponseIsEmptyAnError: false,
                showInputValidationErrorMessage: false);

            return result;
        }

        /// <summary>
        /// Waits until the remote repo is accessible with the given credentials, retrying until verified or timeout.
        /// </summary>
        public async Task<OperationResultDto> VerifyRemoteRepoVisibleToUserAsync(
            string owner, string repoName, string username, string password, TimeSpan timeout)
        {
            // The deadline is fixed once, so time spent inside each access check counts against
            // the timeout.
            var deadlineUtc = DateTime.UtcNow.Add(timeout);
            // A trailing slash on the host is trimmed to avoid a double slash. Example: host "H/",
            // owner "o" and repo "r" give "H/o/r.git".
            var remoteUrl = $"{_config.GiteaHostUrl.TrimEnd('/')}/{owner}/{repoName}.git";

            Exception? lastFailure = null;
            // Each failed check waits 150 ms before the next one, so a 3 second timeout allows
            // about twenty attempts, fewer if the checks themselves are slow.
            while (DateTime.UtcNow <= deadlineUtc)
            {
                try
                {
                    _git.VerifyRemoteRepositoryAccess(remoteUrl, username, password);
                    return OperationResultDto.SuccessResult();
                }
                catch (Exception ex)
                {
                    lastFailure = ex;
                    // A failure at or past the deadline rethrows that exception with its own
                    // stack, so the caller sees the real cause rather than a generic timeout.
                    if (DateTime.UtcNow >= deadlineUtc)
                        throw;
                    await Task.Delay(150);
                }
            }

            // The loop can also end when the 150 ms delay crosses the deadline after a failure.
            // The last caught exception is then thrown from here.
            if (lastFailure != null)
                throw lastFailure;
            return OperationResultDto.SuccessResult();
        }

        public async Task<OperationResultDto> DeleteRemoteRepoAsync(DeleteRepoRequestDto req)
        {
            try
            {
                // Unlike the other cloud calls, this one asks the accessor to show input
                // validation errors.
                var result = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                    "ProjectManager",
                    "DeleteRemoteRepoAsync",
                    req,
                    considerResponseIsEmptyAnError: false,
                    showInputValidationErrorMessage: true);

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including network errors, becomes a failure result carrying only
                // the message, so this method returns rather than throws.
                return OperationResultDto.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Git checkout of a branch can fail when another branch blocks it. Looks up the task owning
        /// the blocking branch and enriches the result so the UI can route the user.
        /// </summary>
        private async Task EnrichCheckoutBlockedRoutingAsync(
            Guid projectId,
            string intendedBranchName,
            LocalGitOperationResultDto gitResult)
        {
            // Enrichment applies only to a failed Conflict result whose conflict names a branch
            // different from the intended one. Names are compared trimmed and case-insensitively,
            // so " Feature-1" blocking "feature-1" is treated as the same branch and is skipped.
            if (gitResult == null
                || gitResult.Success
                || gitResult.Kind != LocalGitOperationResultKind.Conflict
                || gitResult.Conflict == null
                || string.IsNullOrWhiteSpace(gitResult.Conflict.BranchName)
                || string.Equals(
                    gitResult.Conflict.BranchName.Trim(),
                    intendedBranchName.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                // Looks up the task that owns the blocking branch within the same project.
                var resp = await _cloudServiceAccessor.InvokeCloudMethodAsync<GetTaskByBranchNameResponseDto>(
                    areaName: "TaskManager",
                    methodName: "GetTaskByBranchName",
                    param: new GetTaskByBranchNameRequestDto
                    {
                        ProjectId = projectId,
                        BranchName = gitResult.Conflict.BranchName
                    },
                    considerResponseIsEmptyAnError: false,
                    showInputValidationErrorMessage: false);

                // If no task owns the blocking branch, the result is left unchanged and the
                // caller's own recovery continues.
                if (resp?.Task == null)
                    return;

                // RelatedTaskId is set for a task of any status, but CtaKind changes only for
                // Draft or Completed. For any other status it keeps its earlier value, which may
                // be null.
                gitResult.RelatedTaskId = resp.Task.Id.ToString();
                gitResult.CtaKind = resp.Task.Status switch
                {
                    Contracts.Domain.Enums.TaskStatus.Draft => GitCheckoutBlockedCtaKind.OpenRelatedTaskKeepSubmitting,
                    Contracts.Domain.Enums.TaskStatus.Completed => GitCheckoutBlockedCtaKind.OpenRelatedTaskKeepSubmitting,
                    _ => gitResult.CtaKind
                };
            }
            catch
            {
                // Leave CTA unset when API enrichment fails.
            }
        }

        public async Task<LocalGitOperationResultDto> OpenTaskBranchForWorkAsync(
            string repoPath,
            string branchName,
            string giteaUsername,
            string stashMarker,
            Guid projectId,
            string baseBranchName = "main",
            Guid diagnosticsThreadId = default,
            string operationDisplayName = "Work Task (open branch)",
            string remoteName = "origin")
        {
            // The localizer is needed only for the success message after an aborted merge, but it
            // is created up front on every call.
            var localizer = await _localizerFactory.CreateAsync();

            // The placeholder is replaced inside the callback. If the callback throws, the
            // exception propagates and this value is never returned.
            var openResult = new LocalGitOperationResultDto();
            await WithValidGitPassword(_userContextService.UserId.Value, async (giteaPassword) =>
            {
                openResult = _git.OpenBranchResult(repoPath, branchName, giteaUsername, giteaPassword, stashMarker, remoteName, baseBranchName);
                return true;
            });

            // The first enrichment decides whether the user is routed to another task instead of
            // this method trying to recover by itself.
            await EnrichCheckoutBlockedRoutingAsync(projectId, branchName, openResult);

            // A leftover local merge on another branch blocks checkout of the intended branch.
            // Abort it and retry so the user is not stuck in a dead end.
            var blockedByOtherBranch =
                !openResult.Success &&
                openResult.Kind == LocalGitOperationResultKind.Conflict &&
                openResult.Conflict?.Kind == LocalGitConflictKind.EntryBlocked &&
                !string.IsNullOrWhiteSpace(openResult.Conflict?.BranchName) &&
                !string.Equals(
                    openResult.Conflict!.BranchName!.Trim(),
                    branchName.Trim(),
                    StringComparison.OrdinalIgnoreCase);
            // Counts as routed only when enrichment set both CtaKind and RelatedTaskId. Example: a
            // blocking task in Draft status is routed and no abort happens; a blocking task with
            // another status gets only RelatedTaskId, so the abort path still runs.
            var alreadyRouted = openResult.CtaKind != null && !string.IsNullOrWhiteSpace(openResult.RelatedTaskId);

            // Only an EntryBlocked conflict on another branch is recovered by aborting; the
            // enrichment above also handles other conflict kinds.
            if (blockedByOtherBranch && !alreadyRouted)
            {
                // The blocking branch name is taken before openResult is replaced by the retry, so
                // the success message can still name it.
                var blockerBranch = openResult.Conflict!.BranchName!;
                await WithValidGitPassword(_userContextService.UserId.Value, async (giteaPassword) =>
                {
                    // The abort's own result is ignored, and the open is retried whatever it
                    // returned. Both steps share one password callback, so a credential refresh
                    // repeats both.
                    _git.AbortMergeResult(repoPath);
                    openResult = _git.OpenBranchResult(repoPath, branchName, giteaUsername, giteaPassword, stashMarker, remoteName, baseBranchName);
                    return true;
                });

                if (openResult.Success)
                {
                    // On success, any message from the retry is replaced by one telling the user
                    // which branch's merge was aborted.
                    openResult.UserMessage = string.Format(
                        localizer.T(LocalStringKey.SourceControl_AbortedMergeToUnblockTask),
                        blockerBranch);
                }
                else
                {
                    // A retry that still fails gets the same enrichment, so the user can still be
                    // routed to the task that owns the blocker.
                    await EnrichCheckoutBlockedRoutingAsync(projectId, branchName, openResult);
                }
            }

            // A report goes to the diagnostics thread only when the user was not routed to another
            // task; TryAppendConflictSystemMessageAsync further limits it to Conflict results.
            if (!openResult.Success
                && !(openResult.CtaKind != null && !string.IsNullOrWhiteSpace(openResult.RelatedTaskId)))
            {
                await TryAppendConflictSystemMessageAsync(
                    threadId: diagnosticsThreadId,
                    operationDisplayName: operationDisplayName,
                    branchName: branchName,
                    gitResult: openResult,
                    repoPath: repoPath);
            }

            return openResult;
        }

        /// <summary>
        /// Opens a branch with a fixed base of "main". There is no task routing, no merge abort and
        /// no diagnostics report, so the caller handles any failure.
        /// </summary>
        public async Task<LocalGitOperationResultDto> OpenVersionBranchForWorkAsync(
            string repoPath,
            string branchName,
            string giteaUsername,
            string stashMarker,
            string remoteName = "origin")
        {
            var openResult = new LocalGitOperationResultDto();
            await WithValidGitPassword(_userContextService.UserId.Value, async (giteaPassword) =>
            {
                openResult = _git.OpenBranchResult(repoPath, branchName, giteaUsername, giteaPassword, stashMarker, remoteName, "main");
                return true;
            });
            return openResult;
        }

        /// <summary>
        /// Checks out main at the remote head, using the same password refresh rule; the result is
        /// returned without further handling.
        /// </summary>
        public async Task<LocalGitOperationResultDto> PrepareLatestMainForRunAsync(
            string repoPath,
            string giteaUsername,
            string remoteName = "origin")
        {
            var result = new LocalGitOperationResultDto();
            await WithValidGitPassword(_userContextService.UserId.Value, async (giteaPassword) =>
            {
                result = _git.CheckoutMainAtRemoteHeadResult(repoPath, giteaUsername, giteaPassword, remoteName);
                return true;
            });
            return result;
        }

        /// <summary>
        /// Starts syncing <paramref name="branchName"/> with the remote base branch before completion.
        /// </summary>
        public async Task<LocalGitOperationResultDto> SyncTaskBranchWithMainForCompletionAsync(
            string repoPath,
            string branchName,
            string giteaUsername,
            string baseBranchName = "main",
            Guid diagnosticsThreadId = default,
            string operationDisplayName = "Mark-as-Done (sync with main)",
            int? updateNumber = null)
        {
            var result = new LocalGitOperationResultDto();
            try
            {
                await WithValidGitPassword(_userContextService.UserId.Value, async (giteaPassword) =>
                {
                    // The merge target is always "origin/" plus the base branch, for example
                    // "origin/main" for the default, because this method takes no remote name.
                    result = _git.StartSyncWithMain(
                        new LocalGitStartSyncRequestDto
                        {
                            RepoPath = repoPath,
                            BranchName = branchName,
                            GiteaUsername = giteaUsername,
                            GiteaPassword = giteaPassword,
                            MergeTarget = "origin/" + baseBranchName
                        },
                        updateNumber);
                    return true;
                });
            }
            catch (Exception ex) when (GitFailureDetector.IsNetworkFailure(ex))
            {
                // Only network failures are wrapped in a localized UserFacingException, with the
                // original kept as the inner exception. WithValidGitPassword rethrows network
                // failures without retrying, so they reach this filter unchanged, and any other
                // exception propagates as is.
                throw await TaskNotSavedCodeServerUnreachableAsync(ex);
            }

            // An unsuccessful result is returned to the caller and not thrown; the thread report
            // is added only when the result is a conflict.
            if (!result.Success)
            {
                await TryAppendConflictSystemMessageAsync(
                    threadId: diagnosticsThreadId,
                    operationDisplayName: operationDisplayName,
                    branchName: branchName,
                    gitResult: result,
                    repoPath: repoPath);
            }

            return result;
        }

        /// <summary>
        /// Saves the task branch with a commit of the current changes.
        /// </summary>
        public async Task<LocalGitOperationResultDto> SaveTaskBranchAsync(
            string repoPath,
            string branchName,
            string giteaUsername,
            string commitMessage,
            string authorName,
            string authorEmail,
            string stashMarker,
            Guid diagnosticsThreadId = default,
            string operationDisplayName = "Mark-as-Done (save branch)")
        {
            var result = new LocalGitOperationResultDto();
            try
            {
                await WithValidGitPassword(_userContextService.UserId.Value, async (giteaPassword) =>
                {
                    // The stash marker goes to the accessor together with the commit details; the
                    // credentials are the ones current for this attempt.
                    result = _git.SaveBranchResult(
                        new LocalGitSaveBranchRequestDto
                        {
                            RepoPath = repoPath,
                            BranchName = branchName,
                            GiteaUsername = giteaUsername,
                            GiteaPassword = giteaPassword,
                            CommitMessage = commitMessage,
                            AuthorName = authorName,
                            AuthorEmail = authorEmail,
                            StashMarker = stashMarker
                        });
                    return true;
                });
            }
            catch (Exception ex) when (GitFailureDetector.IsNetworkFailure(ex))
            {
                // Network failures are handled as in the sync method, so both completion steps
                // give the user the same "task not saved" message.
                throw await TaskNotSavedCodeServerUnreachableAsync(ex);
            }

            if (!result.Success)
            {
                await TryAppendConflictSystemMessageAsync(
                    threadId: diagnosticsThreadId,
                    operationDisplayName: operationDisplayName,
                    branchName: branchName,
                    gitResult: result,
                    repoPath: repoPath);
            }

            return result;
        }

        /// <summary>
        /// Builds the exception without throwing it, so callers can use "throw await" and keep the
        /// throw at the failure site.
        /// </summary>
        private async Task<UserFacingException> TaskNotSavedCodeServerUnreachableAsync(Exception ex)
        {
            var loc = await _localizerFactory.CreateAsync();
            return new UserFacingException(
                loc.T(LocalStringKey.Git_CodeServerUnreachableTaskNotSaved), ex);
        }

        /// <summary>
        /// Virtual so that a subclass can supply the password some other way.
        /// </summary>
        public virtual async Task<string> GetUserGitPassword(Guid userId, bool forceReset = false)
        {
            var loc = await _localizerFactory.CreateAsync();
            // Without forceReset, a stored non-blank password is reused with no call to the
            // server. A blank stored value counts as missing and leads to a reset.
            if (!forceReset)
            {
                // Passwords are stored per user, keyed by the user id's string form.
                var stored = SecureLocalStorage.GetGiteaPassword(userId.ToString());
                if (!string.IsNullOrWhiteSpace(stored))
                {
                    return stored;
                }
            }

            // Sixteen random bytes give 32 lowercase hex characters, and the fixed suffix adds an
            // uppercase letter, a digit and a symbol, which hex output alone never has. The total
            // length is always 36.
            var newPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant() + "Aa1!";
            var resetResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto>(
                "UserManager",
                "ResetUserGitPasswordAsync",
                new ResetGitPasswordRequestDto { UserId = userId, NewPassword = newPassword },
                considerResponseIsEmptyAnError: false,
                showInputValidationErrorMessage: false);

            // A null or failed reset throws before anything is saved, so the old stored password
            // stays in place.
            if (resetResult is null || !resetResult.Success)
            {
                throw new Exception(string.Format(
                    loc.T(LocalStringKey.SourceControl_FailedToResetGiteaPassword),
                    resetResult?.Message ?? loc.T(LocalStringKey.SourceControl_UnknownError)));
            }

            // The new password is stored only after the server accepted it, so local storage and
            // the server stay in step.
            SecureLocalStorage.SaveGiteaPassword(userId.ToString(), newPassword);
            return newPassword;
        }

        /// <summary>
        /// The operation may run twice, once with the current password and once with a forced new
        /// one. Callers' callbacks therefore repeat their git work from the start, and any partial
        /// effects of the first run remain.
        /// </summary>
        public async Task<TResult> WithValidGitPassword<TResult>(Guid userId, Func<string, Task<TResult>> operation)
        {
            var password = await GetUserGitPassword(userId);
            try
            {
                return await operation(password);
            }
            catch (Exception ex)
            {
                // A rejected login means we are using a password Gitea no longer has for this identity.
                // Retrying with the same stored password would only fail again, so reset it and retry once.
                var failure = GitFailureDetector.DetectKind(ex);
                // Only account authentication failures that are not also network failures lead to
                // a reset. Every other exception, including network ones, is rethrown at once with
                // its stack kept.
                if (failure != GitFailureKind.GiteaAccountAuthentication || GitFailureDetector.IsNetworkFailure(ex))
                {
                    throw;
                }

                Log.Warning(
                    "Git credentials were rejected ({Message}); refreshing the Git password and retrying once",
                    ex.GetBaseException().Message);

                // A forced reset always creates and stores a new password, even if the retry below
                // fails.
                var refreshedPassword = await GetUserGitPassword(userId, forceReset: true);

                try
                {
                    var retryResult = await operation(refreshedPassword);
                    Log.Information("Git operation succeeded after refreshing the Git password");
                    return retryResult;
                }
                catch (Exception retryEx)
                {
                    Log.Error(retryEx, "Git operation failed again after refreshing the Git password");
                    // There is no third attempt; the retry's exception goes to the caller, and the
                    // new password stays stored for the next call.
                    throw;
                }
            }
        }
    }
}
