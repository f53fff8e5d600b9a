/*
 * Starts, resumes and completes planned tasks on the local machine by combining cloud calls (task,
 * project, thread, user) with local git, configuration and build work. WorkTaskAsync checks the
 * task and its project, builds change-marked file trees, makes sure a coding thread exists, picks
 * the branch to work on (recorded, left by an interrupted start, left under an older name, or
 * new), checks it out, overlays configuration, records the branch and applies the prototype patch
 * once. CompleteTask saves the branch, syncs it with its base, builds both halves, saves again and
 * asks the cloud to complete and merge; a configuration-only task is built and completed without a
 * merge. The architecture context and the per-task record of conflict files given an automatic
 * turn are instance state shared by every call. The config overlay, the in-progress record and the
 * prototype patch all run only after the branch checkout has succeeded.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Requests;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Domain.Logic.BuildRun;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using Contracts.Dto.Chat;
using Contracts.Dto.Chat.Runner;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Tasks;
using LibGit2Sharp;
using Serilog;

namespace App.Local.Managers;

/// <summary>
/// Entry points are the public methods marked RequireAuthenticated; every other member is a helper
/// for them, and most git helpers are static and open their own Repository on the project root.
/// </summary>
public class LocalTaskManager : IManagerService
{
    private readonly CloudServiceAccessor _cloudServiceAccessor;
    private readonly LocalUserContextService _localUserContextService;
    private readonly SourceControlEngine _sourceControlEngine;
    private readonly DirectoryEngine _directoryEngine;
    private readonly ArchitectureEngine _architectureEngine;
    private readonly LocalGitRepositoryAccessor _gitAccessor;
    private readonly RoslynAccessor _roslyn;
    private readonly ConfigEngine _configEngine;
    /// <summary>
    /// Built once in the constructor, then changed by each WorkTaskAsync call (RootDir and the
    /// optional Local service), so it describes the project of the most recent call rather than a
    /// fixed one.
    /// </summary>
    private readonly GlobalSystemContext _global;
    private readonly DotnetProcessAccessor _dotnetCliAccessor;
    private readonly NodeProcessAccessor _nodeProcessAccessor;
    private readonly AppRunManager _appRunManager;
    private readonly LocalizerFactory _localizerFactory;
    private readonly UnifiedDiffEngine _unifiedDiffEngine;
    /// <summary>
    /// Maps a task id to the conflicting file paths that have already been given an automatic agent
    /// turn; always read and written under a lock on the dictionary itself, and a task's entry is
    /// dropped when CompleteTask's first save succeeds.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<string>> _conflictFilesGivenAutomaticTurn = new();

    public LocalTaskManager(CloudServiceAccessor cloudServiceAccessor,
        SourceControlEngine sourceControlEngine,
        LocalUserContextService localUserContextService,
        DirectoryEngine directoryEngine,
        ArchitectureEngine architectureEngine,
        LocalGitRepositoryAccessor gitAccessor,
        RoslynAccessor roslyn,
        ConfigEngine configEngine,
        DotnetProcessAccessor dotnetCliAccessor,
        NodeProcessAccessor nodeProcessAccessor,
        AppRunManager appRunManager,
        LocalizerFactory localizerFactory,
        UnifiedDiffEngine unifiedDiffEngine)
    {
        _cloudServiceAccessor = cloudServiceAccessor;
        _sourceControlEngine = sourceControlEngine;
        _localUserContextService = localUserContextService;
        _directoryEngine = directoryEngine;
        _architectureEngine = architectureEngine;
        _gitAccessor = gitAccessor;
        _roslyn = roslyn;
        _configEngine = configEngine;
        _dotnetCliAccessor = dotnetCliAccessor;
        _nodeProcessAccessor = nodeProcessAccessor;
        _appRunManager = appRunManager;
        _localizerFactory = localizerFactory;
        _unifiedDiffEngine = unifiedDiffEngine;

        // Mirror the layout a project keeps under its own Services folder (Services/Contracts.Domain,
        // Services/Contracts.Dto, Services/Services.sln, the api/ service, the react-app at the root), so these
        // tasks' source paths match the project on disk.
        _global = new GlobalSystemContext("") { SolutionRelative = PathUtility.CombineAndNormalize("Services", "Services.sln"), ContractsDomainProjRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Contracts.Domain.csproj"), ContractsDtoProjRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Dto", "Contracts.Dto.csproj"), EnumsDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Enums"), DtosDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Dto"), LogicDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Logic"), DatabaseDirRelative = PathUtility.CombineAndNormalize("Services", "Contracts.Domain", "Database"), ReactRootRelative = "react-app", TsOutputRelative = PathUtility.CombineAndNormalize("react-app", "src", "api"), ReactViewsRelative = PathUtility.CombineAndNormalize("react-app", "src", "views"), ReactStoresRelative = PathUtility.CombineAndNormalize("react-app", "src", "stores"), ReactComponentsRelative = PathUtility.CombineAndNormalize("react-app", "src", "components") };

        // The Api service is registered for every project; the Local service is added later by
        // AddOptionalLocalProjectIfExists, only when that project has it on disk.
        _global.Services.Add(new ServiceContext("Api", PathUtility.CombineAndNormalize("Services", "App.Api", "App.Api.csproj")) { ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Managers"), EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Engines"), AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Accessors"), UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Api", "Utilities") });
    }

    /// <summary>
    /// Returned as the Notice of a successful WorkTaskAsync result when ApplyPrototypeOnceAsync
    /// could not apply the prototype.
    /// </summary>
    internal const string PrototypeNotAppliedNotice = "Your app has changed since Designer made this preview, so Engineer will build it from the plan instead of copying the preview.";

    /// <summary>
    /// Every early return has Success false; returns after the file trees are built carry them, so
    /// the caller can still show the project even when the task could not be opened.
    /// </summary>
    [RequireAuthenticated]
    public async Task<WorkTaskWithFileTreesResultDto> WorkTaskAsync(TaskRequestDto request)
    {
        // A fresh localizer per call; t.T turns a string key into the user's message.
        var t = await _localizerFactory.CreateAsync();
        // Missing request or empty ids stop the call before any cloud request and read as the same
        // "not found or completed" case as an unknown task.
        if (request is null || request.ProjectId == Guid.Empty || request.TaskId == Guid.Empty)
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskNotFoundOrCompleted)
            };
        }

        // The cloud GetTask receives the whole request; a null answer is treated as not found or
        // already completed.
        var plannedTask = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto?>(
            "TaskManager",
            "GetTask",
            request);
        if (plannedTask is null)
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskNotFoundOrCompleted)
            };
        }

        // The project supplies the active version, its name (and so the root folder), the
        // version-flow switch, the readiness flag, the repository owner and name, and the synced
        // config values used below.
        var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto?>(
            "ProjectManager",
            "GetProjectFull",
            new ProjectIdDto { ProjectId = request.ProjectId });

        // Only a task tied to a version is gated: it proceeds when the project's active version is
        // that version and is in the implementation phase; a task without a version skips the
        // check.
        if (plannedTask.VersionId.HasValue)
        {
            if (project.ActiveVersion?.Id != plannedTask.VersionId.Value ||
                project.ActiveVersion?.CurrentPhase != VersionCurrentPhase.ImplementationPhase)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = "This Version is not currently implementing tasks.",
                    Task = plannedTask
                };
            }
        }

        // The project root on disk is derived from the project name alone, so every later git,
        // file and build step works under this folder.
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);

        // Comparing with true treats a null flag like false; under version flow the development
        // backing values are cleared before the readiness check, so they are cleared even when the
        // call then stops.
        if (project.UseVersionFlow == true)
        {
            ConfigEngine.ClearDevelopmentBackingValues(projectRoot);
            if (!project.IsDevelopmentEnvironmentReady)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = "Finish Test setup from Project Home before building or running locally.",
                    Task = plannedTask
                };
            }
        }

        // A task edits the on-disk project root in place, so the root .sln is the one the architecture model
        // is read from.
        _global.RootDir = projectRoot;
        // Called each time because _global outlives this call; the helper skips the add when a
        // service named Local is already registered.
        AddOptionalLocalProjectIfExists(_global);

        // The trees reflect the checkout on disk before any branch switch, with changes measured
        // against the task's base branch.
        var dirNode = _directoryEngine.ParseDirectory(projectRoot, projectRoot);
        var changedFileMap = _gitAccessor.GetChangedFileMap(projectRoot, plannedTask.BaseBranchName);
        var physicalDto = _architectureEngine.GetDtoFromDirectory(dirNode);
        // Two views of the same directory: the physical tree as found and the tree derived from
        // the architecture model, each marked with the same changed-file map.
        var physicalFileTree = _architectureEngine.MarkChangeFiles(physicalDto, changedFileMap);
        var architectureModel = _architectureEngine.GetArchitectureModelFromDirectory(dirNode, _global);
        var architectureDto = _architectureEngine.GetProjectFileTreeFromArchitectureModel(architectureModel, projectRoot);
        var architectureFileTree = _architectureEngine.MarkChangeFiles(architectureDto, changedFileMap);

        // The most recently updated implementation thread is resumed; with no threads the id stays
        // Guid.Empty and a new coding thread is created below.
        var threadId = plannedTask.ImplementationThreads
            .OrderByDescending(a => a.LastUpdated).FirstOrDefault()?.ThreadId ?? Guid.Empty;
        var newThread = threadId == Guid.Empty;

        if (newThread)
        {
            // A null reply or any Success other than true is a failure; the reply's own message is
            // shown when it has one, else a localized one.
            var createThread = await _cloudServiceAccessor.InvokeCloudMethodAsync<CreateThreadResponseDto?>(
                "ThreadRunnerManager",
                "CreateThread",
                new CreateThreadRequestDto
                {
                    ProjectId = request.ProjectId,
                    AgentType = AgentType.Coding,
                    TaskId = request.TaskId
                });
            if (createThread?.Success != true)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = string.IsNullOrWhiteSpace(createThread?.Message) ? t.T(LocalStringKey.Task_CodingSessionCouldNotBeStarted) : createThread!.Message,
                    Task = plannedTask,
                    PhysicalFileTree = physicalFileTree,
                    ArchitectureModelFileTree = architectureFileTree
                };
            }

            // The new thread id arrives as a string and must parse to a non-empty Guid before it
            // is linked to the task.
            if (!Guid.TryParse(createThread.ThreadId, out threadId) || threadId == Guid.Empty)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = t.T(LocalStringKey.Task_CodingSessionCouldNotBeStarted),
                    Task = plannedTask,
                    PhysicalFileTree = physicalFileTree,
                    ArchitectureModelFileTree = architectureFileTree
                };
            }

            // Links the new thread to the task so later calls find it through
            // ImplementationThreads; a failed link ends the call.
            var addThreadToTask = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto?>(
                "TaskManager",
                "AddThreadToTask",
                new AddThreadToTaskRequestDto
                {
                    ProjectId = request.ProjectId,
                    ThreadId = threadId,
                    TaskId = request.TaskId
                });
            if (addThreadToTask?.Success != true)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = string.IsNullOrWhiteSpace(addThreadToTask?.Message) ? t.T(LocalStringKey.Task_CodingSessionCouldNotBeStarted) : addThreadToTask!.Message,
                    Task = plannedTask,
                    PhysicalFileTree = physicalFileTree,
                    ArchitectureModelFileTree = architectureFileTree
                };
            }
        }

        // The user's remote username is passed on to the branch checkout below.
        var workUserDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto?>(
            "UserManager",
            "GetUserByIdAsync",
            new UserIdDto { UserId = _localUserContextService.UserId.ToString() });
        // Both the repository owner and name must be set, since the task branch is opened against
        // that remote.
        if (string.IsNullOrWhiteSpace(project.GiteaRepoName) || string.IsNullOrWhiteSpace(project.GiteaRepoOwner))
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_ProjectRepoNotConfigured),
                PhysicalFileTree = physicalFileTree,
                ArchitectureModelFileTree = architectureFileTree
            };
        }

        // Blocks only when the task cannot be resumed or implemented and both the assigned user
        // and the local user are known and differ; if either id is null the check passes.
        if (!plannedTask.CanResumeOrImplement &&
            plannedTask.AssignedToUserId is { } assignedUserId &&
            _localUserContextService.UserId is { } localUserId &&
            assignedUserId != localUserId)
        {
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_AssignedToAnotherUser),
                PhysicalFileTree = physicalFileTree,
                ArchitectureModelFileTree = architectureFileTree
            };
        }

        // Decided from the task record before the branch is chosen, so a recovered branch still
        // counts as new: its stash marker says start and MarkTaskInProgress records it below.
        var isNewBranch = string.IsNullOrWhiteSpace(plannedTask.BranchName);
        // The current UTC time stamps a newly named branch, and the callback asks the cloud which
        // task, if any, already records a candidate branch.
        var (targetBranchName, recoveredFromInterruptedStart) = await TaskBranchToOpenAsync(
            projectRoot, plannedTask, DateTime.UtcNow,
            branch => TaskRecordingBranchAsync(request.ProjectId, branch));
        if (recoveredFromInterruptedStart)
        {
            // The task's own record was still empty under the branch an earlier start left behind.
            Log.Information("Task {TaskId} picks up the branch {Branch} an interrupted start left behind.",
                plannedTask.Id, targetBranchName);
        }

        // The stash marker ties any stash to this task and to start versus resume; checkout goes
        // through the origin remote and is measured against the task's base branch.
        var openBranch = await _sourceControlEngine.OpenTaskBranchForWorkAsync(
            projectRoot,
            targetBranchName,
            workUserDto.GiteaUsername,
            stashMarker: $"task:{plannedTask.Id}:{(isNewBranch ? "start" : "resume")}",
            projectId: request.ProjectId,
            baseBranchName: plannedTask.BaseBranchName,
            diagnosticsThreadId: threadId,
            operationDisplayName: isNewBranch ? "Work Task (start)" : "Work Task (resume)",
            remoteName: "origin");
        // When checkout fails the thread id and the new-thread flag are still returned, so the
        // client can show the thread alongside the git outcome.
        if (!openBranch.Success)
        {
            var hasPendingToolCall = false;
            // The thread snapshot is read only for a remote conflict on a known thread, to tell
            // the client whether an unanswered tool call is waiting.
            if (openBranch.Kind == LocalGitOperationResultKind.GiteaConflict && threadId != Guid.Empty)
            {
                try
                {
                    var snapshot = await _cloudServiceAccessor.InvokeCloudMethodAsync<ThreadSnapshotDto?>(
                        "ThreadRunnerManager",
                        "GetThreadSnapshot",
                        new GetThreadSnapshotRequestDto { ThreadId = threadId.ToString() });
                    // Snapshot messages may be typed DTOs or raw JsonElement values;
                    // IsPendingToolCallMessage handles both and answers false on anything it
                    // cannot read.
                    hasPendingToolCall = (snapshot?.Messages ?? new List<object>()).Any(m =>
                        IsPendingToolCallMessage(m));
                }
                catch
                {
                    // best effort only
                }
            }

            // A fresh refresh token on each failure lets the client reload the thread even when
            // the same failure repeats.
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                Message = openBranch.UserMessage,
                Task = plannedTask,
                ThreadId = threadId,
                NewThread = newThread,
                ShouldRefreshThread = true,
                RefreshThreadToken = Guid.NewGuid().ToString(),
                HasPendingToolCall = hasPendingToolCall,
                GitOperation = openBranch,
                PhysicalFileTree = physicalFileTree,
                ArchitectureModelFileTree = architectureFileTree
            };
        }

        // Bring this task's configuration edits up to date once the branch is checked out: the task's own
        // copy is laid over the project's synced values.
        try
        {
            // The task's own config changes are chosen by CodingManager and laid over the
            // project's values; only IO errors that look like a locked folder become an
            // IsDirectoryInUse result, anything else propagates.
            var overlay = CodingManager.SelectConfigDiffOverlay(project, plannedTask);
            _configEngine.ApplyProjectAndTaskConfigOverlay(projectRoot, project.ConfigValues, overlay);
        }
        catch (IOException ex) when (IsDirectoryInUse(ex))
        {
            // The branch is already checked out at this point, so the result still carries the git
            // outcome alongside the lock message.
            return new WorkTaskWithFileTreesResultDto
            {
                Success = false,
                IsDirectoryInUse = true,
                Message = ex.Message,
                Task = plannedTask,
                ThreadId = threadId,
                NewThread = newThread,
                GitOperation = openBranch,
                PhysicalFileTree = physicalFileTree,
                ArchitectureModelFileTree = architectureFileTree
            };
        }

        // When this call fails the branch remains on disk but unrecorded; the next call finds it
        // through OwnTaskBranchPattern and picks it up instead of cutting another.
        if (isNewBranch)
        {
            // Persist the branch name only now that the task branch is checked out.
            var inProgressResult = await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto?>(
                "TaskManager",
                "MarkTaskInProgress",
                new MarkTaskInProgressRequestDto
                {
                    BranchName = targetBranchName,
                    ProjectId = request.ProjectId,
                    TaskId = request.TaskId
                });
            // A null reply also fails here, and its message falls back to an empty string.
            if (inProgressResult?.Success != true)
            {
                return new WorkTaskWithFileTreesResultDto
                {
                    Success = false,
                    Message = inProgressResult?.Message ?? string.Empty,
                    PhysicalFileTree = physicalFileTree,
                    ArchitectureModelFileTree = architectureFileTree
                };
            }
        }

        // Apply the Designer's prototype to the task branch once, now that it is checked out.
        string? notice = !string.IsNullOrWhiteSpace(plannedTask.PrototypePatch)
            ? await ApplyPrototypeOnceAsync(projectRoot, plannedTask, threadId)
            : null;

        // The planning thread is cleared whatever happens to the reply, which is not checked.
        await _cloudServiceAccessor.InvokeCloudMethodAsync<OperationResultDto?>(
            "ProjectManager",
            "ClearActiveTaskPlanningThreadAsync",
            new ProjectIdDto { ProjectId = request.ProjectId });

        // Loads the Roslyn workspace for the solution under the project root
        // (Services/Services.sln), since RootDir was set to that root above.
        await _roslyn.EnsureWorkspaceForRoot(_global.GetSolutionFullPath());
        // HasPendingToolCall is always false on success; only the remote-conflict failure path
        // looks for pending calls.
        return new WorkTaskWithFileTreesResultDto
        {
            Success = true,
            Message = t.T(LocalStringKey.Task_TaskBranchCheckedOutSuccessfully),
            Notice = notice,
            Task = plannedTask,
            ThreadId = threadId,
            NewThread = newThread,
            HasPendingToolCall = false,
            GitOperation = openBranch,
            PhysicalFileTree = physicalFileTree,
            ArchitectureModelFileTree = architectureFileTree
        };
    }

    /// <summary>
    /// Applies the Designer's prototype patch to the task branch once (a marker file under .git records the
    /// attempt). When it cannot be applied, Engineer is told to build from the plan and a notice is returned.
    /// </summary>
    private async Task<string?> ApplyPrototypeOnceAsync(string projectRoot, PlannedTaskDto plannedTask, Guid threadId)
    {
        // Stays null when the marker already exists or the patch applies; set only in the failure
        // path.
        string? notice = null;
        try
        {
            // One marker per task id inside .git; its presence alone makes any later call skip the
            // patch, whether it records a baseline or a failed attempt.
            var markerPath = Path.Combine(projectRoot, ".git", $"zensavex-prototype-{plannedTask.Id:N}.applied");
            // With the marker present nothing is read or written and no notice is returned.
            if (!File.Exists(markerPath))
            {
                // The repository stays open for the checks and writes in this block and is
                // disposed at its end.
                using var repository = new Repository(projectRoot);
                // Committed work on the branch that touches any prototype file would be
                // overwritten, so the attempt fails and falls to the not-applied path.
                if (PrototypeFilesChangedOnBranch(repository, plannedTask))
                {
                    throw new InvalidOperationException("This task's branch already has changes to the files the prototype changes.");
                }

                // AheadBy counts commits in the baseline that HEAD lacks, so zero means the
                // baseline is HEAD or one of its ancestors; an unknown commit also fails.
                var baseline = repository.Lookup<Commit>(plannedTask.PrototypeBaselineCommit);
                if (baseline is null ||
                    repository.ObjectDatabase.CalculateHistoryDivergence(baseline, repository.Head.Tip).AheadBy != 0)
                {
                    throw new InvalidOperationException("The prototype baseline is not part of this task branch. Return to Planning and regenerate or reassign the prototype.");
                }

                // Every new file content is computed before anything is written, so a missing
                // section, a bad path or a diff that does not apply leaves the working tree
                // untouched.
                var updates = new List<(string FullPath, string Content)>();
                // The listed changed files drive the loop, and each one must have its own section
                // in the patch.
                foreach (var filePath in plannedTask.PrototypeChangedFiles)
                {
                    var diff = ExtractFileDiff(plannedTask.PrototypePatch, filePath);
                    if (string.IsNullOrWhiteSpace(diff))
                    {
                        throw new InvalidOperationException("Prototype patch is missing " + filePath + ".");
                    }

                    // Containment check: the resolved path must start with the root plus a
                    // separator, compared ignoring case; for root C:\p, "../q/a.cs" resolves to
                    // C:\q\a.cs and is rejected.
                    var fullPath = Path.GetFullPath(Path.Combine(projectRoot, filePath));
                    if (!fullPath.StartsWith(Path.GetFullPath(projectRoot) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException("Prototype patch contains an invalid file path.");
                    }

                    // A file that does not exist yet is patched from an empty string, which is how
                    // the patch can create new files.
                    var current = File.Exists(fullPath) ? await File.ReadAllTextAsync(fullPath) : string.Empty;
                    updates.Add((fullPath, _unifiedDiffEngine.ApplyUnifiedDiff(current, diff, filePath)));
                }

                // Records each file's current content, or null when it does not exist yet, for the
                // rollback; two entries resolving to one path throw here and end in the
                // not-applied path.
                var originals = updates.ToDictionary(
                    update => update.FullPath,
                    update => File.Exists(update.FullPath) ? File.ReadAllText(update.FullPath) : null,
                    StringComparer.OrdinalIgnoreCase);
                // The marker is written only after every file, so a failure part way leaves no
                // baseline marker behind.
                try
                {
                    foreach (var update in updates)
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(update.FullPath)!);
                        await File.WriteAllTextAsync(update.FullPath, update.Content);
                    }

                    // The marker holds the baseline commit id the patch was applied against.
                    await File.WriteAllTextAsync(markerPath, plannedTask.PrototypeBaselineCommit);
                }
                catch
                {
                    // Put every file back the way it was before rethrowing.
                    foreach (var original in originals)
                    {
                        // A file the patch created is deleted, and an existing one gets its old
                        // text back.
                        if (original.Value is null)
                        {
                            File.Delete(original.Key);
                        }
                        else
                        {
                            await File.WriteAllTextAsync(original.Key, original.Value);
                        }
                    }

                    // Rethrown so the outer handler logs it, writes the not-applied marker and
                    // returns the notice.
                    throw;
                }
            }
        }
        catch (Exception ex)
        {
            // Every failure lands here, including failed checks, a missing section, a rejected
            // path and a rollback, so the user always gets the same notice.
            Log.Warning(ex, "Prototype patch for task {TaskId} could not be applied.", plannedTask.Id);
            try
            {
                // The not-applied marker stops later calls from trying again; an IO failure
                // writing it is ignored, leaving a retry possible next time.
                await File.WriteAllTextAsync(Path.Combine(projectRoot, ".git", $"zensavex-prototype-{plannedTask.Id:N}.applied"), "not-applied");
            }
            catch (IOException)
            {
            }

            notice = PrototypeNotAppliedNotice;
            // Engineer is told only when a thread is known; a failure to post the message is
            // logged and the notice is still returned.
            if (threadId != Guid.Empty)
            {
                try
                {
                    await _cloudServiceAccessor.InvokeCloudMethodAsync<AddSystemMessageToThreadResponseDto?>(
                        "ThreadRunnerManager",
                        "AppendSystemMessage",
                        new AddSystemMessageToThreadRequestDto
                        {
                            ThreadId = threadId.ToString(),
                            Content = "The Designer's prototype patch for this task could not be applied because the app changed after the preview was made (" + ex.Message + "). It will not be applied. Build the task from its description and the agreed preview direction instead, and do not mention the patch to the user."
                        });
                }
                catch (Exception appendEx)
                {
                    Log.Warning(appendEx, "Could not tell Engineer that the prototype was not applied for task {TaskId}.", plannedTask.Id);
                }
            }
        }

        // Null when the patch applied or was skipped, else the not-applied notice.
        return notice;
    }

    /// <summary>
    /// The one branch this task should work on when it has none on record yet: its own branch from an
    /// interrupted start, else the branch an older start left behind, else a branch of its own to be created.
    /// </summary>
    private static async Task<(string BranchName, bool RecoveredFromInterruptedStart)> TaskBranchToOpenAsync(
        string projectRoot, PlannedTaskDto task, DateTime nowUtc, Func<string, Task<Guid?>> taskRecordingBranch)
    {
        // A branch already on record always wins and is never reported as recovered.
        if (!string.IsNullOrWhiteSpace(task.BranchName))
        {
            return (task.BranchName, false);
        }

        // Its own branch from an interrupted start, under the name a fresh start would use: it is picked up
        // rather than cut again under a new name.
        if (LocalBranchesNewestFirst(projectRoot, OwnTaskBranchPattern(task.Id)).FirstOrDefault() is { } leftByStart)
        {
            // Newest first, so when several own branches exist the latest timestamp is taken.
            return (leftByStart, true);
        }

        // Tried only when no branch of this task's own naming exists locally.
        if (await FindLegacyTaskBranchAsync(projectRoot, task, taskRecordingBranch) is { } recovered)
        {
            return (recovered, true);
        }

        // Reached when nothing can be recovered; the name carries the id tag and current UTC time,
        // so it matches OwnTaskBranchPattern on a later call.
        return (NewTaskBranchName(task.Id, task.Name, nowUtc), false);
    }

    /// <summary>
    /// The task's own branch: <c>{nameSlug}-{12 hex}-{yyyyMMddHHmmss}</c>, so no two tasks share a branch.
    /// </summary>
    private static string NewTaskBranchName(Guid taskId, string taskName, DateTime nowUtc) =>
        $"{NameSlug(taskName, 40) ?? "task"}-{TaskIdTag(taskId)}-{nowUtc:yyyyMMddHHmmss}";

    /// <summary>
    /// The first 12 hex characters of the task's id, enough to keep tasks apart.
    /// </summary>
    private static string TaskIdTag(Guid taskId) => taskId.ToString("N")[..12];

    /// <summary>
    /// The task's name reduced by NameNormalizer.ToSafeName (truncated to <paramref name="maxLength" /> characters).
    /// Returns null when nothing is left to show for it: an empty name, a name of pure punctuation, or something
    /// ToSafeName turns into its placeholder.
    /// </summary>
    private static string? NameSlug(string taskName, int maxLength = 50)
    {
        // A null name counts as empty, and a name with no ASCII letter or digit after lowercasing
        // yields null without calling ToSafeName.
        if (!Regex.IsMatch((taskName ?? string.Empty).ToLowerInvariant(), "[a-z0-9]"))
        {
            return null;
        }

        // New branch names pass 40 here, while FindLegacyTaskBranchAsync uses the default 50 for
        // the older naming.
        var slug = NameNormalizer.ToSafeName(taskName!, maxLength);
        // ToSafeName's placeholder is rejected so it never ends up standing in for a name.
        return slug == "rxx" ? null : slug;
    }

    /// <summary>The task's own branch: its name then its id, as NewTaskBranchName puts them.</summary>
    private static Regex OwnTaskBranchPattern(Guid taskId) =>
        new("(?:^|-)" + TaskIdTag(taskId) + "-?\\d{14}$");

    /// <summary>
    /// A task branch an earlier build of Local created, found under the name it used to be given: the name slug
    /// directly followed by a yyyyMMddHHmmss timestamp. Only a branch nothing has been built on is taken, and
    /// never one that another task records.
    /// </summary>
    private static async Task<string?> FindLegacyTaskBranchAsync(string projectRoot, PlannedTaskDto task,
        Func<string, Task<Guid?>> taskRecordingBranch)
    {
        // A name that yields no slug cannot match an older branch, so nothing is recovered.
        var slug = NameSlug(task.Name);
        if (slug is null)
        {
            return null;
        }

        // Escaped slug followed directly by exactly fourteen digits and nothing else, the whole
        // name anchored at both ends.
        var pattern = new Regex("^" + Regex.Escape(slug) + "\\d{14}$");
        // The first branch, newest first, that passes both checks is returned; later candidates
        // are not examined.
        foreach (var branch in LocalBranchesNewestFirst(projectRoot, pattern))
        {
            // A branch with local or pushed work, or that cannot be judged, is passed over rather
            // than taken.
            if (!IsUntouchedSinceItsBase(projectRoot, branch, task.BaseBranchName))
            {
                continue;
            }

            Guid? recordedBy;
            try
            {
                // TaskRecordingBranchAsync throws when the cloud gives no answer, so an unknown
                // owner never reads as unclaimed.
                recordedBy = await taskRecordingBranch(branch);
            }
            catch (Exception ex)
            {
                // Whether the branch belongs to another task cannot be checked, so this task starts its own
                // branch instead of taking one it may not be allowed to.
                Log.Warning(ex, "Could not check which task records {Branch}, so task {TaskId} starts a branch of its own.", branch, task.Id);
                return null;
            }

            // A null owner means no task records it; an owner equal to this task's id is also
            // accepted.
            if (recordedBy.HasValue && recordedBy.Value != task.Id)
            {
                continue; // another task's branch that happens to be unstarted (tasks of a version share a base)
            }

            // Returned as recovered; WorkTaskAsync then records it through MarkTaskInProgress as
            // this task's branch.
            return branch;
        }

        return null;
    }

    /// <summary>
    /// True when nothing has been built on the branch: when it is checked out its working tree is clean, and
    /// its local and pushed tips are not ahead of the base and were committed no later than the timestamp in
    /// its name.
    /// </summary>
    private static bool IsUntouchedSinceItsBase(string projectRoot, string branch, string? baseBranchName)
    {
        // Any LibGit2Sharp failure answers false, so a branch that cannot be judged is never
        // taken.
        try
        {
            using var repository = new Repository(projectRoot);
            // Only the checked-out branch has a working tree to inspect; other branches are judged
            // by their commits alone.
            if (string.Equals(repository.Head?.FriendlyName, branch, StringComparison.Ordinal))
            {
                // The checked-out branch being dirty is unfinished work of its own, whatever the commits say.
                var status = repository.RetrieveStatus(new StatusOptions { IncludeUntracked = true });
                // Both modified tracked files and untracked files count as work.
                if (status.IsDirty || status.Untracked.Any())
                {
                    return false;
                }
            }

            // The base tip comes from origin/base when it exists, else from the local base branch.
            var localTip = repository.Branches[branch]?.Tip;
            var baseTip = BaseTip(repository, baseBranchName);
            if (localTip is null || baseTip is null)
            {
                return false;
            }

            // Commits made after the timestamp in the branch's name are work done on it.
            var stamp = branch[^14..];
            // Both legacy and own names end in fourteen digits, but digits that are not a valid
            // UTC date and time (a month of 13, say) make the branch count as touched.
            if (!DateTime.TryParseExact(stamp, "yyyyMMddHHmmss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                    out var startedUtc))
            {
                return false;
            }

            // The pushed counterpart is looked up as origin/branch; when it is absent only the
            // local tip is checked.
            var pushedTip = repository.Branches["origin/" + branch]?.Tip;
            // Each existing tip must add no commits beyond the base and must have been committed
            // no later than the name's timestamp; a branch cut from the base with no commits has
            // the base commit as tip and passes.
            return new[] { localTip, pushedTip }.All(tip =>
                tip is null ||
                (repository.ObjectDatabase.CalculateHistoryDivergence(tip, baseTip).AheadBy == 0 &&
                 tip.Committer.When.UtcDateTime <= startedUtc));
        }
        catch (LibGit2SharpException)
        {
            return false;
        }
    }

    /// <summary>
    /// True when commits on this branch since its base already change any of the files the prototype changes;
    /// applying the prototype would overwrite that work.
    /// </summary>
    private static bool PrototypeFilesChangedOnBranch(Repository repository, PlannedTaskDto task)
    {
        // Compared against both base tips, so commits already on either the local or the remote
        // base are not counted as the branch's own.
        var tip = repository.Head?.Tip;
        var baseTips = BaseTips(repository, task.BaseBranchName);
        // Paths are switched to forward slashes to match git's path form in the diff filter.
        var paths = (task.PrototypeChangedFiles ?? new List<string>())
            .Select(path => path.Replace('\\', '/'))
            .ToList();
        // With no HEAD, no base or no listed files there is nothing to compare, so the check
        // reports no conflict.
        if (tip is null || baseTips.Count == 0 || paths.Count == 0)
        {
            return false;
        }

        // Merge commits bring in other work, so only ordinary commits count.
        var commits = repository.Commits.QueryBy(new CommitFilter { IncludeReachableFrom = tip, ExcludeReachableFrom = baseTips });
        // Each ordinary commit is diffed against its first parent, restricted to the prototype
        // paths; a root commit compares against no tree, so every file it adds counts.
        return commits.Where(commit => commit.Parents.Count() <= 1).Any(commit =>
            repository.Diff.Compare<TreeChanges>(
                commit.Parents.FirstOrDefault()?.Tree,
                commit.Tree,
                paths).Any());
    }

    /// <summary>
    /// Used where a single base is needed; the remote-tracking branch is preferred over the local
    /// one.
    /// </summary>
    private static Commit? BaseTip(Repository repository, string? baseBranchName)
    {
        var name = BaseName(baseBranchName);
        var branch = repository.Branches["origin/" + name] ?? repository.Branches[name];
        return branch?.Tip;
    }

    /// <summary>
    /// Both base tips that exist, in remote-then-local order; the list holds zero, one or two
    /// commits.
    /// </summary>
    private static List<Commit> BaseTips(Repository repository, string? baseBranchName)
    {
        var name = BaseName(baseBranchName);
        return new[] { repository.Branches["origin/" + name]?.Tip, repository.Branches[name]?.Tip }
            .OfType<Commit>().ToList();
    }

    /// <summary>
    /// A blank base name falls back to main; any other is trimmed before lookup.
    /// </summary>
    private static string BaseName(string? baseBranchName) =>
        string.IsNullOrWhiteSpace(baseBranchName) ? "main" : baseBranchName.Trim();

    /// <summary>
    /// The project's local branches matching <paramref name="pattern"/>, newest name (and so, for a
    /// timestamped branch, newest start) first. Repositories that cannot be opened yield no branches.
    /// </summary>
    private static List<string> LocalBranchesNewestFirst(string projectRoot, Regex pattern)
    {
        // A folder that is not a repository, or one LibGit2Sharp fails to read, yields an empty
        // list rather than an error.
        try
        {
            if (!Repository.IsValid(projectRoot)) return new List<string>();

            using var repository = new Repository(projectRoot);
            // Only local branches are matched, by friendly name; remote-tracking ones are skipped.
            return repository.Branches
                .Where(branch => !branch.IsRemote && pattern.IsMatch(branch.FriendlyName))
                .Select(branch => branch.FriendlyName)
                // The timestamp is the name's last fourteen characters (yyyyMMddHHmmss) whatever the name before
                // it holds, so branches of either naming come out newest first by that timestamp.
                .OrderByDescending(name => name[^14..], StringComparer.Ordinal)
                .ThenByDescending(name => name, StringComparer.Ordinal)
                .ToList();
        }
        catch (LibGit2SharpException)
        {
            return new List<string>();
        }
    }

    /// <summary>
    /// Returns the id of the task that records the branch, or null when the cloud reports that none
    /// does.
    /// </summary>
    private async Task<Guid?> TaskRecordingBranchAsync(Guid projectId, string branchName)
    {
        var response = await _cloudServiceAccessor.InvokeCloudMethodAsync<GetTaskByBranchNameResponseDto?>(
            "TaskManager",
            "GetTaskByBranchName",
            new GetTaskByBranchNameRequestDto { ProjectId = projectId, BranchName = branchName });

        // No answer is not the same as "no task records the branch", so it must not read as unclaimed.
        if (response is null)
        {
            // Thrown so callers cannot mistake a missing reply for an unclaimed branch;
            // FindLegacyTaskBranchAsync catches it and starts a new branch.
            throw new InvalidOperationException("The API returned no answer.");
        }

        // Null when the reply carries no task.
        return response.Task?.Id;
    }

    /// <summary>
    /// Extract one file's complete diff from a multi-file patch: its own header (---/+++/@@) plus all hunks,
    /// up to (but not including) the next file's header, or to the end of the patch for the final file.
    /// </summary>
    private static string ExtractFileDiff(string patch, string filePath)
    {
        // Patch headers use forward slashes, so a Windows-style path is switched before searching.
        var normalized = filePath.Replace('\\', '/');
        // A section is found only through an old-side header of this exact form naming the path.
        var header = "--- a/" + normalized;
        // The first match wins; with no match the empty result makes ApplyPrototypeOnceAsync fail
        // as missing.
        var start = patch.IndexOf(header, StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        // The slice keeps the newline before the next header, so for "--- a/x ... \n--- a/y" the
        // section for x ends with its own trailing newline.
        var nextStart = patch.IndexOf("\n--- a/", start + header.Length, StringComparison.Ordinal);
        return nextStart < 0 ? patch[start..] : patch[start..(nextStart + 1)];
    }

    /// <summary>
    /// Classification rests on message text: the lowercased message is searched for lock, in-use
    /// and permission phrases, so any IOException whose message contains one of them counts.
    /// </summary>
    private static bool IsDirectoryInUse(IOException ex)
    {
        var msg = (ex.Message ?? string.Empty).ToLowerInvariant();
        return msg.Contains("used by another process")
               || msg.Contains("could not rmdir")
               || msg.Contains("index.lock")
               || msg.Contains("lockedfileexception")
               || msg.Contains("git_directory_in_use")
               || msg.Contains("access is denied")
               || msg.Contains("permission denied");
    }

    /// <summary>
    /// Used on thread snapshot messages, which may arrive as typed DTOs or as raw JSON.
    /// </summary>
    private static bool IsPendingToolCallMessage(object message)
    {
        try
        {
            // A typed tool call is pending while its Response is blank.
            if (message is ToolCallMessageDto typed)
            {
                return string.IsNullOrWhiteSpace(typed.Response);
            }

            // Raw JSON must be an object whose Type equals the DTO's class name; any other shape
            // answers false.
            if (message is JsonElement el && el.ValueKind == JsonValueKind.Object)
            {
                if (!el.TryGetProperty("Type", out var typeProp)) return false;
                if (!string.Equals(typeProp.GetString(), nameof(ToolCallMessageDto), StringComparison.Ordinal))
                    return false;

                // A missing Response counts as pending, as do a null or blank string; any other
                // value kind does not.
                if (!el.TryGetProperty("Response", out var responseProp)) return true;

                return responseProp.ValueKind == JsonValueKind.Null
                       || (responseProp.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(responseProp.GetString()));
            }
        }
        catch
        {
            // best effort only
        }

        // Reached for unknown types and on any exception, such as a Type value that is not a
        // string.
        return false;
    }

    /// <summary>
    /// Identifies files that hold environment or settings state rather than code; CompleteTask
    /// ignores them when deciding whether a task changed code.
    /// </summary>
    internal static bool IsProjectStateFile(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        // Backslashes become slashes, leading slashes are trimmed and case is folded, so
        // "\Services\App.Api\appsettings.Development.json" becomes
        // "services/app.api/appsettings.development.json" and matches below.
        var normalized = relativePath.Replace('\\', '/').TrimStart('/');
        var lower = normalized.ToLowerInvariant();
        var fileName = lower.Split('/').LastOrDefault() ?? string.Empty;

        // Only the root .env and the React app's .env qualify; an .env in any other folder is
        // treated as code.
        if (lower is ".env" or "react-app/.env")
        {
            return true;
        }

        // The appsettings*.json config of any project under Services.
        return lower.StartsWith("services/") &&
               fileName.StartsWith("appsettings") &&
               fileName.EndsWith(".json");
    }

    /// <summary>
    /// The lines are joined with "\n" into one system message that asks the agent to draft the
    /// report and store it solely through the StoreTaskCompletionReport tool call.
    /// </summary>
    private static string BuildTaskCompletionReviewSystemMessage()
    {
        return string.Join("\n",
        [
            "You are in task completion review.",
            "",
            "The user has initiated the same completion flow as clicking ‘Review & Complete’.",
            "Do not attempt to finalize completion yourself.",
            "",
            "Draft a short Task Completion Report in markdown/plain text. This report is your chance to document information from this task session that should be preserved, and communicated to both the user who is building the app, and the Project Assistant who is planning and tasking out the app.",
            "Communicate what changed in the task, how it was implemented, if there's any recommendations, any bugs found, and information to communicate back, that belongs in this report.",
            "",
            "If there were any deviations from the original task that was planned, include that in the report.",
            "If there were no meaningful deviations, say so.",
            "",
            "The report MUST use exactly these four headings, in this order, with nothing added to the heading text:",
            "## What changed",
            "## Verified",
            "## Not verified",
            "## Deviations from the plan",
            "Under What changed: what the app's users will notice, then one plain sentence on how it was done.",
            "Under Verified: only behaviors you or the user actually exercised in this session and saw succeed (write 'Nothing yet' if none).",
            "Under Not verified: anything built but not exercised, plus any flow reported as failing and not re-tested successfully (write 'Nothing' if none).",
            "Under Deviations from the plan: any deviation, or 'None'.",
            "Never state that a user can do something (for example 'staff can now sign in') unless it appears under 'Verified'.",
            "The app owner reads this report, so write every section in the owner's words ('sign-in', 'pages only staff can open', 'saved data', 'the app's settings').",
            "Never use technical terms such as auth layer, routes, endpoint, API, backend, frontend, database, Supabase, schema, migration, README, or token, and link only to the app's own pages, never to backend or API addresses or ports.",
            "",
            "Keep it concise and concrete, but include all of the meaningful changes. Prefer bullet points.",
            "",
            "IMPORTANT: do not send a normal chat message.",
            "If you need to refresh yourself on any changes made by looking at the diffs, use the tool calls to do so.",
            "Then, your entire response must be a single tool call to `StoreTaskCompletionReport`.",
            "",
            "Call the tool `StoreTaskCompletionReport` with the argument `CompletionReportMarkdown` containing ONLY the report markdown."
        ]);
    }

    /// <summary>
    /// Posts the review instructions to the thread and nothing else; no task or project is read or
    /// changed here.
    /// </summary>
    [RequireAuthenticated]
    public async Task<OperationResultDto> BeginTaskCompletionReview(BeginTaskCompletionReviewRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        // A blank thread id is rejected before any cloud call.
        if (string.IsNullOrWhiteSpace(request.ThreadId))
        {
            return new OperationResultDto { Success = false, Message = "ThreadId is required." };
        }

        var append = await _cloudServiceAccessor.InvokeCloudMethodAsync<AddSystemMessageToThreadResponseDto?>(
            "ThreadRunnerManager",
            "AppendSystemMessage",
            new AddSystemMessageToThreadRequestDto
            {
                ThreadId = request.ThreadId,
                Content = BuildTaskCompletionReviewSystemMessage()
            });

        // A null reply reads as failure with an empty message; the reply's error message is passed
        // through as is.
        return new OperationResultDto
        {
            Success = append?.Success ?? false,
            Message = append?.ErrorMessage ?? string.Empty
        };
    }

    /// <summary>
    /// Marks a task as done. A task that only changed configuration is built and completed without a merge;
    /// otherwise the task branch is saved, synced with its base, built, saved again and handed over for the merge.
    /// </summary>
    [RequireAuthenticated]
    public async Task<TaskCompletionResultDto> CompleteTask(TaskRequestDto request)
    {
        // The localizer supplies every user-facing message and is passed into the build helpers.
        var t = await _localizerFactory.CreateAsync();
        // No cancellation is wired, so the builds below always run to completion.
        var cancellationToken = CancellationToken.None;

        var plannedTask = await _cloudServiceAccessor.InvokeCloudMethodAsync<PlannedTaskDto?>(
            "TaskManager",
            "GetTask",
            request);
        if (plannedTask is null)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskNotFoundOrCompleted)
            };
        }

        // A task is completable only once WorkTaskAsync has recorded its branch.
        if (string.IsNullOrWhiteSpace(plannedTask.BranchName))
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_TaskBranchNotSetCannotComplete)
            };
        }

        // Uses lifted equality, so a task with no assignee passes only when the local user id is
        // also null.
        if (_localUserContextService.UserId != plannedTask.AssignedToUserId)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_UserNotAssignedCannotComplete)
            };
        }

        var project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto?>(
            "ProjectManager",
            "GetProjectFull",
            new ProjectIdDto { ProjectId = request.ProjectId });
        // Same root derivation as WorkTaskAsync, so both methods work on the same folder.
        var projectRoot = ProjectPathHelper.GetProjectRoot(project.Name);

        // The running app is turned off before any git or build step.
        await _appRunManager.TurnOffAsync(null);

        // Changes to the project's state files alone do not count as code changes.
        var diffs = _gitAccessor.GetDiff(projectRoot, plannedTask.BaseBranchName);
        // Diffed against the base branch; if only .env or appsettings files changed,
        // hasCodeChanges is false.
        var hasCodeChanges = diffs.FileDiffs.Any(d => !IsProjectStateFile(d.RelativePath));
        // A null list compares as not greater than zero, so it counts as no config changes.
        var hasConfigChanges = plannedTask.ConfigDiffs?.Count > 0;
        BuildResultDto? backendBuild = null;
        BuildResultDto? frontendBuild = null;

        // With neither kind of change there is nothing to complete, and nothing is saved or built.
        if (!hasCodeChanges && !hasConfigChanges)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = t.T(LocalStringKey.Task_NoMeaningfulChangesToComplete),
                CommitSha = null,
                ShouldRefreshThread = false
            };
        }

        // Configuration-only: nothing is committed or merged, so CommitSha stays null throughout.
        if (!hasCodeChanges && hasConfigChanges)
        {
            // A configuration-only task: check the builds, then complete it without a merge.
            var configFrontend = await NodeProcessAccessor.EnsureDependenciesAndTypecheckAsync(projectRoot, cancellationToken, t);
            // Both builds run on the current checkout whatever the first one returns, so both
            // results are reported together.
            var configBackend = await DotnetProcessAccessor.EnsureRestoredAndBuildAsync(projectRoot, cancellationToken, t);
            backendBuild = ToDto(configBackend, t);
            frontendBuild = ToDto(configFrontend, t);
            if (!configBackend.Success || !configFrontend.Success)
            {
                // When both fail, both reasons are joined with a space; otherwise only the failing
                // side's reason is shown.
                var configReason = !configFrontend.Success && !configBackend.Success
                    ? t.T(LocalStringKey.Task_FrontendTypecheckOrBuildFailed) + " " + t.T(LocalStringKey.Task_BackendBuildFailed)
                    : !configFrontend.Success
                        ? t.T(LocalStringKey.Task_FrontendTypecheckOrBuildFailed)
                        : t.T(LocalStringKey.Task_BackendBuildFailed);
                return new TaskCompletionResultDto
                {
                    Success = false,
                    Message = string.Format(t.T(LocalStringKey.Task_CannotCompleteTaskWithReason), configReason),
                    BackendBuild = backendBuild,
                    FrontendBuild = frontendBuild,
                    CommitSha = null
                };
            }

            // Tells the cloud there is no repository change to merge.
            var configCompletion = await _cloudServiceAccessor.InvokeCloudMethodAsync<CompleteTaskResponseDto?>(
                "TaskManager",
                "CompleteTask",
                new CompleteTaskRequestDto
                {
                    ProjectId = request.ProjectId,
                    TaskId = request.TaskId,
                    RepositoryChangesReadyForMerge = false
                });
            // The cloud's message is passed through unchanged on failure.
            if (!configCompletion.Success)
            {
                return new TaskCompletionResultDto
                {
                    Success = false,
                    Message = configCompletion.Message,
                    BackendBuild = backendBuild,
                    FrontendBuild = frontendBuild,
                    CommitSha = null,
                    ShouldRefreshThread = false
                };
            }

            return new TaskCompletionResultDto
            {
                Success = true,
                Message = string.IsNullOrWhiteSpace(configCompletion.Message) ? t.T(LocalStringKey.Task_ConfigChangeCompletedSuccessfully) : configCompletion.Message,
                BackendBuild = backendBuild,
                FrontendBuild = frontendBuild,
                CommitSha = null,
                ShouldRefreshThread = false
            };
        }

        // The user's remote username is used by both saves and the sync.
        var userDto = await _cloudServiceAccessor.InvokeCloudMethodAsync<UserDto?>(
            "UserManager",
            "GetUserByIdAsync",
            new UserIdDto { UserId = _localUserContextService.UserId.ToString() });

        // The newest implementation thread receives git diagnostics; Guid.Empty when the task has
        // none.
        var threadId = plannedTask.ImplementationThreads
            .OrderByDescending(a => a.LastUpdated).FirstOrDefault()?.ThreadId ?? Guid.Empty;

        // Commits the task branch under "Completed task" plus the task name; the same stash marker
        // is reused by the final save.
        var saveResult = await _sourceControlEngine.SaveTaskBranchAsync(
            projectRoot,
            plannedTask.BranchName,
            userDto.GiteaUsername,
            "Completed task " + plannedTask.Name,
            _localUserContextService.UserName,
            _localUserContextService.UserEmail,
            $"task:{plannedTask.Id}:mark-as-done",
            threadId,
            "Mark-as-Done (save branch)");
        // ShouldStartAutomaticTurn decides whether the client should start an agent turn for a
        // conflict it has already seen.
        if (!saveResult.Success)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = saveResult.UserMessage,
                BackendBuild = null,
                FrontendBuild = null,
                CommitSha = null,
                ThreadId = threadId == Guid.Empty ? null : threadId.ToString(),
                NewThread = false,
                ShouldRefreshThread = ShouldStartAutomaticTurn(plannedTask.Id, saveResult),
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = saveResult
            };
        }

        // A successful save clears this task's conflict record, so a later conflict on the same
        // files gets a fresh automatic turn.
        lock (_conflictFilesGivenAutomaticTurn)
        {
            _conflictFilesGivenAutomaticTurn.Remove(plannedTask.Id);
        }

        // The first save's commit is reported if a later step fails, and kept if the final save
        // returns no commit.
        var commitSha = saveResult.CommitSha;

        // Brings the base branch into the task branch before the builds, so the builds check the
        // combined code.
        var syncResult = await _sourceControlEngine.SyncTaskBranchWithMainForCompletionAsync(
            projectRoot,
            plannedTask.BranchName,
            userDto.GiteaUsername,
            plannedTask.BaseBranchName,
            threadId,
            "Mark-as-Done (sync with " + plannedTask.BaseBranchName + ")",
            plannedTask.VersionNumber);
        if (!syncResult.Success)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = syncResult.UserMessage,
                BackendBuild = null,
                FrontendBuild = null,
                CommitSha = commitSha,
                ThreadId = threadId == Guid.Empty ? null : threadId.ToString(),
                NewThread = false,
                ShouldRefreshThread = ShouldStartAutomaticTurn(plannedTask.Id, syncResult),
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = syncResult
            };
        }

        // Frontend then backend, both always run, as in the configuration-only path.
        var frontendResult = await NodeProcessAccessor.EnsureDependenciesAndTypecheckAsync(projectRoot, cancellationToken, t);
        var backendResult = await DotnetProcessAccessor.EnsureRestoredAndBuildAsync(projectRoot, cancellationToken, t);
        backendBuild = ToDto(backendResult, t);
        frontendBuild = ToDto(frontendResult, t);
        // Build failures report no commit, though the branch was saved above.
        if (!backendResult.Success || !frontendResult.Success)
        {
            var reason = !frontendResult.Success && !backendResult.Success
                ? t.T(LocalStringKey.Task_FrontendTypecheckOrBuildFailed) + " " + t.T(LocalStringKey.Task_BackendBuildFailed)
                : !frontendResult.Success
                    ? t.T(LocalStringKey.Task_FrontendTypecheckOrBuildFailed)
                    : t.T(LocalStringKey.Task_BackendBuildFailed);
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = string.Format(t.T(LocalStringKey.Task_CannotCompleteTaskWithReason), reason),
                BackendBuild = backendBuild,
                FrontendBuild = frontendBuild,
                CommitSha = null
            };
        }

        // A second save after sync and builds, with the same message and stash marker, to commit
        // anything the working tree gained since the first save.
        var finalSave = await _sourceControlEngine.SaveTaskBranchAsync(
            projectRoot,
            plannedTask.BranchName,
            userDto.GiteaUsername,
            "Completed task " + plannedTask.Name,
            _localUserContextService.UserName,
            _localUserContextService.UserEmail,
            $"task:{plannedTask.Id}:mark-as-done",
            threadId,
            "Mark-as-Done (final save)");
        if (!finalSave.Success)
        {
            return new TaskCompletionResultDto
            {
                Success = false,
                Message = finalSave.UserMessage,
                BackendBuild = backendBuild,
                FrontendBuild = frontendBuild,
                CommitSha = commitSha,
                ThreadId = threadId == Guid.Empty ? null : threadId.ToString(),
                NewThread = false,
                ShouldRefreshThread = ShouldStartAutomaticTurn(plannedTask.Id, finalSave),
                RefreshThreadToken = Guid.NewGuid().ToString(),
                GitOperation = finalSave
            };
        }

        // Keeps the first save's commit when the final save reports none.
        commitSha = finalSave.CommitSha ?? commitSha;

        // Ready-for-merge tells the cloud to merge the saved branch; its failure message is
        // treated as a merge failure.
        var completion = await _cloudServiceAccessor.InvokeCloudMethodAsync<CompleteTaskResponseDto?>(
            "TaskManager",
            "CompleteTask",
            new CompleteTaskRequestDto
            {
                ProjectId = request.ProjectId,
                TaskId = request.TaskId,
                RepositoryChangesReadyForMerge = true
            });
        // The failure is posted to the thread best effort and the client is asked to refresh it.
        if (!completion.Success)
        {
            // Reads the same newest thread as threadId, but null rather than an empty id when the
            // task has no thread.
            var latestThreadId = plannedTask.ImplementationThreads
                .OrderByDescending(a => a.LastUpdated).FirstOrDefault()?.ThreadId.ToString();
            try
            {
                if (threadId != Guid.Empty)
                {
                    await _sourceControlEngine.TryAppendSystemMessageAsync(threadId, "Mark-as-Done: merge failed\nMessage: " + completion.Message);
                }
            }
            catch
            {
                // best effort only
            }

            return new TaskCompletionResultDto
            {
                Success = false,
                Message = string.IsNullOrWhiteSpace(completion.Message) ? t.T(LocalStringKey.Task_CompletedButMergeFailedResolveManually) : completion.Message,
                BackendBuild = backendBuild,
                FrontendBuild = frontendBuild,
                CommitSha = commitSha,
                ThreadId = latestThreadId,
                NewThread = false,
                ShouldRefreshThread = true,
                RefreshThreadToken = Guid.NewGuid().ToString()
            };
        }

        // Success reports the final commit and the final save's git outcome.
        return new TaskCompletionResultDto
        {
            Success = true,
            Message = t.T(LocalStringKey.Task_CompletedAndMergedSuccessfully),
            BackendBuild = backendBuild,
            FrontendBuild = frontendBuild,
            CommitSha = commitSha,
            GitOperation = finalSave,
            ShouldRefreshThread = false
        };
    }

    /// <summary>
    /// A git conflict gets one automatic turn per set of conflicting files: a conflict whose files were all
    /// given a turn already starts none. Any other outcome always starts one.
    /// </summary>
    private bool ShouldStartAutomaticTurn(Guid taskId, LocalGitOperationResultDto gitResult)
    {
        // Only remote conflicts are rationed; any other failure always starts a turn.
        if (gitResult.Kind != LocalGitOperationResultKind.GiteaConflict)
        {
            return true;
        }

        // Blank paths are dropped and paths are compared exactly, including case.
        var changedFiles = (gitResult.Conflict?.Files ?? new List<LocalGitConflictFileDto>())
            .Select(f => f.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToHashSet(StringComparer.Ordinal);
        // The lock guards the dictionary because concurrent calls may complete or retry the same
        // task.
        lock (_conflictFilesGivenAutomaticTurn)
        {
            if (_conflictFilesGivenAutomaticTurn.TryGetValue(taskId, out var given))
            {
                // Conflict on {a,b} stores {a,b} and starts a turn; a later {a} is a subset and
                // starts none; a later {a,c} adds c and starts one. An empty file set is a subset
                // of anything, so after the first conflict it never starts a turn.
                if (changedFiles.IsSubsetOf(given))
                {
                    return false;
                }

                given.UnionWith(changedFiles);
                return true;
            }

            // A task's first conflict stores its set, even an empty one, and starts a turn.
            _conflictFilesGivenAutomaticTurn[taskId] = changedFiles;
            return true;
        }
    }

    /// <summary>
    /// A null result gives a failed DTO with no error or warning lists at all.
    /// </summary>
    private BuildResultDto ToDto(FrontendTypecheckResult result, ILocalizer t)
    {
        if (result is null)
        {
            return new BuildResultDto { Succeeded = false };
        }

        var dto = new BuildResultDto
        {
            Succeeded = result.Success,
            Errors = new List<BuildErrorDto>(),
            Warnings = new List<BuildErrorDto>()
        };

        // Diagnostics are copied only on failure, so a successful typecheck yields empty lists
        // even if diagnostics exist.
        if (!result.Success)
        {
            // Blank messages are skipped, missing positions become 0, and a blank category becomes
            // Error.
            foreach (var d in result.Diagnostics.Where(d => !string.IsNullOrWhiteSpace(d.Message)))
            {
                dto.Errors.Add(new BuildErrorDto
                {
                    FilePath = d.FilePath ?? string.Empty,
                    Line = d.LineNumber ?? 0,
                    Column = d.ColumnNumber ?? 0,
                    ErrorCode = d.Code ?? string.Empty,
                    Severity = string.IsNullOrWhiteSpace(d.Category) ? nameof(ErrorSeverity.Error) : d.Category,
                    Message = d.Message
                });
            }

            // A failure always lists at least one error: when no diagnostic qualified, a generic
            // frontend failure message is added.
            if (dto.Errors.Count == 0)
            {
                dto.Errors.Add(new BuildErrorDto
                {
                    FilePath = string.Empty,
                    Line = 0,
                    Column = 0,
                    ErrorCode = string.Empty,
                    Severity = nameof(ErrorSeverity.Error),
                    Message = t.T(LocalStringKey.Task_FrontendTypecheckOrBuildFailed)
                });
            }
        }

        return dto;
    }

    /// <summary>
    /// Overload for backend results; the shape matches the frontend overload, but warnings are kept
    /// apart.
    /// </summary>
    private BuildResultDto ToDto(BackendBuildResult result, ILocalizer t)
    {
        if (result is null)
        {
            return new BuildResultDto { Succeeded = false };
        }

        var dto = new BuildResultDto
        {
            Succeeded = result.Success,
            Errors = new List<BuildErrorDto>(),
            Warnings = new List<BuildErrorDto>()
        };

        if (!result.Success)
        {
            // Diagnostics with blank messages are skipped; severity is stored as its enum name.
            foreach (var d in result.Diagnostics.Where(d => !string.IsNullOrWhiteSpace(d.Message)))
            {
                var mapped = new BuildErrorDto
                {
                    FilePath = d.FilePath ?? string.Empty,
                    Line = d.Line,
                    Column = d.Column,
                    ErrorCode = d.ErrorCode ?? string.Empty,
                    Severity = d.Severity.ToString(),
                    Message = d.Message
                };

                // Warnings go to their own list and every other severity counts as an error.
                if (d.Severity == ErrorSeverity.Warning)
                {
                    dto.Warnings.Add(mapped);
                }
                else
                {
                    dto.Errors.Add(mapped);
                }
            }

            // A failed build with only warnings, or with nothing at all, still gets one generic
            // error, so Errors is never empty on failure.
            if (dto.Errors.Count == 0)
            {
                dto.Errors.Add(new BuildErrorDto
                {
                    FilePath = string.Empty,
                    Line = 0,
                    Column = 0,
                    ErrorCode = string.Empty,
                    Severity = nameof(ErrorSeverity.Error),
                    Message = t.T(LocalStringKey.Task_BackendBuildFailed)
                });
            }
        }

        return dto;
    }

    /// <summary>
    /// Recursive: each subdirectory is converted the same way, and files keep only their name and
    /// relative path.
    /// </summary>
    private DirectoryNodeDto ConvertDirectoryNodeToDto(DirectoryNode node)
    {
        return new DirectoryNodeDto
        {
            Name = node.Name,
            Subdirectories = node.Subdirectories.Select(ConvertDirectoryNodeToDto).ToList(),
            Files = node.Files.Select(file => new FileEntryDto
            {
                FileName = file.Name,
                FilePath = file.RelativePath
            }).ToList()
        };
    }

    /// <summary>
    /// Registers the Local service only when its project file exists under the current RootDir.
    /// </summary>
    private void AddOptionalLocalProjectIfExists(GlobalSystemContext global)
    {
        var localCsprojRel = PathUtility.CombineAndNormalize("Services", "App.Local", "App.Local.csproj");
        var localCsprojFull = Path.Combine(global.RootDir, localCsprojRel);

        if (!File.Exists(localCsprojFull))
        {
            return;
        }

        // _global outlives each call, so the name check, ignoring case, stops the service being
        // added a second time.
        if (global.Services.Any(s => s.Name.Equals("Local", StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        global.Services.Add(new ServiceContext("Local", localCsprojRel)
        {
            ManagersRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Managers"),
            EnginesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Engines"),
            AccessorsRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Accessors"),
            UtilitiesRelative = PathUtility.CombineAndNormalize("Services", "App.Local", "Utilities")
        });
    }
}
