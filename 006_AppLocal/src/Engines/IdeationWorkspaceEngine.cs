/*
 * Runs per-session Designer experiments. Each session id gets a folder in the user's profile
 * holding the project's react-app copied from a git commit. A background setup lays the design
 * over that copy, installs dependencies and starts the frontend preview, and edit, undo and
 * prototype operations are measured against the commit. Execute dispatches on the operation name;
 * start hands the work to RunAsync on a background task, which reports through SetPhase and ends
 * through Fail. Sessions live in static dictionaries shared by every instance, and each Session's
 * Gate guards its fields. Whichever CancellationTokenSource sits in Session.Run decides which
 * stop, failure or watcher may set the final state.
 */
using System.Collections.Concurrent;
using System.Text;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using Contracts.Dto.Design;
using Contracts.Dto.Versions;
using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using LibGit2Sharp;
using Microsoft.Extensions.Hosting;

namespace App.Local.Engines;

/// <summary>
/// The Designer's local experiment: one folder per session under ~/rIDE/Ideation holding a copy of the
/// project's react-app at the baseline commit, its npm dependencies and a Vite preview. Edits are written
/// there (the last ones can be undone) and are measured against the baseline as the prototype patch.
/// </summary>
public class IdeationWorkspaceEngine
{
    /// <summary>Loads the project's design; syncFirst asks the cloud to sync it before reading.</summary>
    public delegate Task<DesignSnapshotDto> DesignLoader(bool syncFirst, CancellationToken cancellationToken);

    /// <summary>Copying, dependency install and Vite start-up together must reach a running preview within this.</summary>
    private static readonly TimeSpan SetupLimit = TimeSpan.FromMinutes(10);
    /// <summary>A running preview nobody has asked about for this long is stopped.</summary>
    private static readonly TimeSpan ConnectionLease = TimeSpan.FromMinutes(2);
    /// <summary>Written into the experiment folder once the baseline copy is complete; holds the baseline commit.</summary>
    private const string BaselineMarker = ".ideation-baseline";
    /// <summary>
    /// Path segments left out of change measurement and refused as edit targets.
    /// </summary>
    private static readonly string[] SkippedFolders = ["node_modules", "dist", ".vite"];
    /// <summary>Rewritten by the dependency install, so never part of the prototype.</summary>
    private const string InstallLockFile = "react-app/package-lock.json";

    /// <summary>
    /// Static, so every engine instance in the process shares the same sessions.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, Session> Sessions = new();
    /// <summary>
    /// Remembers closed session ids for the life of the process; only the keys are used.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, byte> ClosedSessions = new();
    /// <summary>
    /// Serialises adoption so two callers cannot both pass the existence checks and then both try
    /// the move.
    /// </summary>
    private static readonly object AdoptionGate = new();

    /// <summary>
    /// Linked into each run's token source, so application shutdown cancels every run.
    /// </summary>
    private readonly CancellationToken _stopping;

    public IdeationWorkspaceEngine(IHostApplicationLifetime lifetime)
    {
        _stopping = lifetime.ApplicationStopping;
        // Cancels runs without clearing Session.Run. RunAsync's finally block can then tell a
        // shutdown apart from a user stop, which does clear Session.Run.
        _stopping.Register(() =>
        {
            foreach (var session in Sessions.Values)
                session.Run?.Cancel();
        });
    }

    /// <summary>
    /// Mutable per-session state, read and written under Gate. State is "Off", "Starting",
    /// "Running" or "Error".
    /// </summary>
    private sealed class Session
    {
        public readonly object Gate = new();
        public string State = "Off";
        public string Phase = "";
        public string Message = "";
        public string Reason = "";
        /// <summary>
        /// Lets a client tell its own run apart from a later one in status and stop requests.
        /// </summary>
        public string RunId = "";
        public long? StartedAtUnixMs;
        public string PreviewUrl = "";
        public string BaselineCommit = "";
        /// <summary>
        /// True when the baseline commit has a "Services" entry; it selects the mock-interactions
        /// ready message.
        /// </summary>
        public bool HasBackend;
        /// <summary>react-app paths (repo-relative) at the baseline; null for a binary file.</summary>
        public Dictionary<string, string?>? Baseline;
        /// <summary>
        /// Each entry holds the content a path had before an edit; a null Previous means the file
        /// did not exist, so undo deletes it.
        /// </summary>
        public readonly Stack<(string Path, string? Previous)> Undo = new();
        /// <summary>Set while a prepared prototype is being handed off; edits wait for "release".</summary>
        public bool Sending;
        /// <summary>
        /// Non-null only while a run owns the session; clearing it is how a stop or failure claims
        /// the final state.
        /// </summary>
        public CancellationTokenSource? Run;
        /// <summary>
        /// Refreshed on every Execute call and read by WatchConnectionAsync.
        /// </summary>
        public DateTime LastSeenUtc = DateTime.UtcNow;
        public int? DesignRevision;
        public List<string> ChangedFiles = new();
    }

    /// <summary>
    /// Only a start of a session that is not already running lays the design over the experiment, and
    /// only a prototype hands design files on, so only these two need the design loaded.
    /// </summary>
    public static bool NeedsDesign(Guid sessionId, string operation)
    {
        var op = operation.ToLowerInvariant();
        if (op == "prototype") return true;
        if (op != "start") return false;
        // A start while a run is Starting or Running only returns a snapshot, so it needs no
        // design.
        return !Sessions.TryGetValue(sessionId, out var session) || session.State is not ("Starting" or "Running");
    }

    /// <summary>
    /// Moves a folder kept under the draft id to the session id's location; the whole
    /// check-and-move runs under AdoptionGate.
    /// </summary>
    public Task AdoptLegacyWorkspaceAsync(Guid draftId, Guid sessionId, ILocalizer t)
    {
        // Workspaces used to be kept per draft; the draft's folder becomes the session's folder once.
        var legacy = ExperimentRoot(draftId);
        var target = ExperimentRoot(sessionId);
        lock (AdoptionGate)
        {
            // Nothing happens when the ids match, when there is no legacy folder, or when the
            // session already has a folder, which then keeps precedence.
            if (draftId == sessionId || !Path.Exists(legacy) || Path.Exists(target)) return Task.CompletedTask;
            if (!Directory.Exists(legacy)) throw new UserFacingException(t.T(LocalStringKey.Ideation_InvalidExperimentFolder));
            // A linked folder is refused rather than moved.
            if (new DirectoryInfo(legacy).LinkTarget is not null) throw new UserFacingException(t.T(LocalStringKey.Ideation_LinkedExperimentCannotBeAdopted));
            Directory.Move(legacy, target);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Entry point for every operation, chosen by request.Operation regardless of case. Each call
    /// refreshes the session's lease, and most operations answer with a snapshot of the session.
    /// </summary>
    public async Task<IdeationWorkspaceDto> Execute(Guid sessionId, string projectName, string baseline, IdeationWorkspaceRequestDto request, ILocalizer t, DesignLoader? loadDesign = null)
    {
        // Creates a session even for a closed id; the closed check below then refuses most
        // operations on it.
        var session = Sessions.GetOrAdd(sessionId, _ => new Session());
        session.LastSeenUtc = DateTime.UtcNow;
        var root = ExperimentRoot(sessionId);
        // With no project name the project root is empty. EnsureBaselineLoaded then does nothing,
        // and a start fails with LocalFrontendUnavailable.
        var projectRoot = string.IsNullOrEmpty(projectName) ? "" : ProjectPathHelper.GetProjectRoot(projectName);
        var operation = request.Operation.ToLowerInvariant();

        if (ClosedSessions.ContainsKey(sessionId) && operation is not ("status" or "stop" or "close" or "release"))
            return Refuse(session, "SessionEnded", t.T(LocalStringKey.Ideation_SessionEnded));

        switch (operation)
        {
            case "status":
                // A client polling for an older run learns that its preview has stopped.
                if (!string.IsNullOrEmpty(request.ExpectedRunId) && request.ExpectedRunId != session.RunId)
                    return Refuse(session, "PreviewStopped", t.T(LocalStringKey.Ideation_PreviewStopped));
                return Snapshot(session);

            case "stop":
                // A stop naming an older run is ignored, so it cannot end a newer one.
                if (string.IsNullOrEmpty(request.ExpectedRunId) || request.ExpectedRunId == session.RunId)
                    StopRun(session, t);
                return Snapshot(session);

            case "close":
                StopRun(session, t);
                if (Directory.Exists(root))
                {
                    // A linked folder is not deleted, and the session is then neither marked
                    // closed nor removed.
                    if (new DirectoryInfo(root).LinkTarget is not null)
                        return Refuse(session, "LinkedExperimentCannotBeDiscarded", t.T(LocalStringKey.Ideation_LinkedExperimentCannotBeDiscarded));
                    await DeleteWhenFreeAsync(root);
                }
                // Marked closed before removal; a later call that creates a fresh Session for this
                // id is still refused.
                ClosedSessions[sessionId] = 0;
                Sessions.TryRemove(sessionId, out _);
                return new IdeationWorkspaceDto { Message = t.T(LocalStringKey.Ideation_SessionEnded) };

            case "release":
                lock (session.Gate) session.Sending = false;
                return Snapshot(session);

            case "start":
                return Start(session, root, projectRoot, baseline, request, t, loadDesign);

            case "writefile":
            case "undo":
            {
                // Edits wait while a prepared prototype is being handed off.
                if (session.Sending)
                    return Refuse(session, "SnapshotBeingSent", t.T(LocalStringKey.Ideation_SnapshotBeingSent));
                // The marker exists only after the baseline copy is complete.
                if (!File.Exists(Path.Combine(root, BaselineMarker)))
                    return Refuse(session, "PreparingWorkspace", t.T(LocalStringKey.Ideation_PreparingWorkspace));
                // Reloads the baseline after a restart, so the change list compares against the
                // right commit.
                EnsureBaselineLoaded(session, root, projectRoot);
                string message;
                lock (session.Gate)
                {
                    if (operation == "undo")
                    {
                        if (!session.Undo.TryPop(out var edit))
                            return Refuse(session, "NoEditsToUndo", t.T(LocalStringKey.Ideation_NoEditsToUndo));
                        // Restores the previous content, or deletes the file if it did not exist
                        // before the edit.
                        WriteOrDelete(Path.Combine(root, edit.Path), edit.Previous);
                        message = t.T(LocalStringKey.Ideation_LastEditUndone);
                    }
                    else
                    {
                        var relative = ToReactAppPath(request.FilePath);
                        if (relative is null)
                            return Refuse(session, "InvalidExperimentFolder", t.T(LocalStringKey.Ideation_InvalidExperimentFolder));
                        var full = Path.Combine(root, relative);
                        // Records the content before the edit so undo can restore it. A null
                        // request.Content deletes the file through WriteOrDelete.
                        session.Undo.Push((relative, File.Exists(full) ? File.ReadAllText(full) : null));
                        WriteOrDelete(full, request.Content);
                        message = session.State == "Running" ? t.T(LocalStringKey.Ideation_PreviewUpdatingAfterEdit) : "";
                    }
                    // The change list is recomputed from disk after every edit or undo.
                    session.ChangedFiles = Changes(session, root).Select(c => c.Path).ToList();
                }
                var edited = Snapshot(session);
                edited.Message = message;
                return edited;
            }

            case "prototype":
            {
                if (!File.Exists(Path.Combine(root, BaselineMarker)))
                    return Refuse(session, "PreparingWorkspace", t.T(LocalStringKey.Ideation_PreparingWorkspace));
                EnsureBaselineLoaded(session, root, projectRoot);
                // Read without asking the cloud to sync first, and outside the gate.
                var design = loadDesign is null ? null : await loadDesign(false, CancellationToken.None);
                List<(string Path, string? Before, string? After)> changes;
                lock (session.Gate)
                {
                    changes = Changes(session, root);
                    session.ChangedFiles = changes.Select(c => c.Path).ToList();
                    // Edits wait until the handoff built from this prototype is released.
                    session.Sending = true;
                }
                var result = Snapshot(session);
                // One readable diff per changed file, in ordinal path order; the result is empty
                // when nothing changed.
                result.PrototypePatch = string.Concat(changes.Select(c => DesignDiffEngine.ReadableDiff(c.Path, c.Before, c.After)));
                result.Message = changes.Count == 0
                    ? t.T(LocalStringKey.Ideation_PrototypeHasNoChanges)
                    : string.Format(t.T(LocalStringKey.Ideation_PrototypeChangesPrepared), changes.Count);
                if (design is not null)
                {
                    // The design files as they go out with the memo: the user's edits where the
                    // experiment holds the file, the designer's own content otherwise.
                    result.DesignRevision = design.DesignRevision;
                    // Design paths are mapped into react-app; a path that cannot be mapped keeps
                    // the designer's content.
                    result.DesignFiles = design.Files.Select(file =>
                    {
                        var local = ToExperimentPath(root, file.Path);
                        return new DesignFileDto
                        {
                            Path = file.Path,
                            BaseContent = file.BaseContent,
                            Content = local is not null && File.Exists(local) ? File.ReadAllText(local) : file.Content,
                        };
                    }).ToList();
                    // Only files whose content differs from their base content get a diff entry.
                    result.DesignFileDiffs = result.DesignFiles
                        .Select(file => new DesignFileDiffDto { Path = file.Path, Diff = DesignDiffEngine.ReadableDiff(file.Path, file.BaseContent, file.Content) })
                        .Where(diff => diff.Diff.Length > 0)
                        .ToList();
                }
                return result;
            }

            default:
                // The message is the operation name exactly as the caller sent it.
                return Refuse(session, "UnknownOperation", request.Operation);
        }
    }

    /// <summary>
    /// Claims the session for a new run under the gate, then starts RunAsync without awaiting it,
    /// so the caller receives the Starting snapshot at once.
    /// </summary>
    private IdeationWorkspaceDto Start(Session session, string root, string projectRoot, string baseline, IdeationWorkspaceRequestDto request, ILocalizer t, DesignLoader? loadDesign)
    {
        if (_stopping.IsCancellationRequested)
            return Refuse(session, "PreviewServiceShuttingDown", t.T(LocalStringKey.Ideation_PreviewServiceShuttingDown));
        CancellationTokenSource run;
        lock (session.Gate)
        {
            // A second start while one is under way reports that one.
            if (session.State is "Starting" or "Running") return Snapshot(session);
            // Linked to application shutdown, so stopping the application also cancels this run.
            run = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
            session.Run = run;
            // Uses the client's run id when one is given, so the client can match later status
            // replies to its own start.
            session.RunId = string.IsNullOrEmpty(request.ClientRunId) ? Guid.NewGuid().ToString("N") : request.ClientRunId;
            session.StartedAtUnixMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            session.PreviewUrl = "";
            session.Reason = "";
            SetPhase(session, "Starting", "Preparing", t.T(LocalStringKey.Ideation_PreparingWorkspace));
        }
        _ = Task.Run(() => RunAsync(session, run, root, projectRoot, baseline, t, loadDesign));
        return Snapshot(session);
    }

    /// <summary>
    /// Background setup and preview for one run. Each failure goes through Fail, which acts only
    /// while this run still owns the session.
    /// </summary>
    private static async Task RunAsync(Session session, CancellationTokenSource run, string root, string projectRoot, string baseline, ILocalizer t, DesignLoader? loadDesign)
    {
        // Tells a setup timeout apart from a cancellation after the preview had started.
        var started = false;
        using var setup = CancellationTokenSource.CreateLinkedTokenSource(run.Token);
        // Copying, design, dependency install and preview start-up must finish within SetupLimit;
        // the limit is lifted once the preview reports it has started.
        setup.CancelAfter(SetupLimit);
        try
        {
            if (!Directory.Exists(projectRoot))
            {
                Fail(session, run, "LocalFrontendUnavailable", t.T(LocalStringKey.Ideation_LocalFrontendUnavailable));
                return;
            }
            // A folder without the marker is copied fresh; otherwise the baseline is read again
            // from the recorded commit.
            if (!File.Exists(Path.Combine(root, BaselineMarker)))
            {
                var copied = CopyBaseline(session, root, projectRoot, baseline, t);
                if (copied is not null)
                {
                    // A commit without a frontend leaves the session Off rather than in Error.
                    Fail(session, run, copied.Value.Reason, copied.Value.Message, copied.Value.Reason == "NoFrontendToPreview" ? "Off" : "Error");
                    return;
                }
            }
            else
            {
                EnsureBaselineLoaded(session, root, projectRoot);
            }

            if (loadDesign is not null)
            {
                // Asks the cloud to sync before loading, and can be cut short by the setup limit.
                // The design is applied under the gate, so edits cannot interleave with it.
                var design = await loadDesign(true, setup.Token);
                lock (session.Gate)
                {
                    ApplyDesign(root, design);
                    session.DesignRevision = design.DesignRevision;
                    session.ChangedFiles = Changes(session, root).Select(c => c.Path).ToList();
                }
            }

            var reactApp = Path.Combine(root, "react-app");
            // Checks whether the dependency install is needed before running it.
            if (NodeProcessAccessor.NeedsInstall(reactApp, out _, t))
            {
                SetPhase(session, "Starting", "Dependencies", t.T(LocalStringKey.Ideation_PreparingDependencies));
                var install = await NodeProcessAccessor.EnsureDependenciesInstalledAsync(reactApp, setup.Token);
                if (!install.Success)
                {
                    Serilog.Log.Warning("Ideation preview dependencies failed to install: {Stderr}", install.Stderr);
                    Fail(session, run, "DependenciesIncomplete", t.T(LocalStringKey.Ideation_DependenciesIncomplete));
                    return;
                }
            }

            SetPhase(session, "Starting", "Preview", t.T(LocalStringKey.Ideation_StartingPreview));
            // Started without awaiting, just before the preview; it runs until the run is
            // cancelled.
            _ = WatchConnectionAsync(session, run, t);
            // The idea preview runs without the project's backend.
            await foreach (var output in NodeProcessAccessor.RunFrontendAsync(root, "", setup.Token, t))
            {
                switch (output)
                {
                    case FrontendStartedEvent startedEvent:
                        started = true;
                        // Example: if the preview starts at minute 3, the remaining 7 minutes of
                        // the limit no longer apply.
                        setup.CancelAfter(Timeout.InfiniteTimeSpan);
                        lock (session.Gate)
                        {
                            session.PreviewUrl = startedEvent.Url ?? "";
                            SetPhase(session, "Running", "Ready", t.T(session.HasBackend ? LocalStringKey.Ideation_PreviewMockInteractions : LocalStringKey.Ideation_PreviewReady));
                        }
                        break;
                    case FrontendToolsNotInstalledEvent tools:
                        Fail(session, run, "ToolsNotInstalled", tools.Details ?? "");
                        return;
                    case FrontendDependenciesInstallingEvent:
                        SetPhase(session, "Starting", "Dependencies", t.T(LocalStringKey.Ideation_PreparingDependencies));
                        break;
                    case FrontendDependenciesInstallFailedEvent:
                        Fail(session, run, "DependenciesIncomplete", t.T(LocalStringKey.Ideation_DependenciesIncomplete));
                        return;
                }
            }
            // The output stream ended without any cancellation, meaning the preview process exited
            // by itself.
            if (!run.IsCancellationRequested && !setup.IsCancellationRequested)
                Fail(session, run, "PreviewStopped", t.T(LocalStringKey.Ideation_PreviewStopped));
        }
        catch (OperationCanceledException) when (setup.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Serilog.Log.Warning(exception, "Ideation preview failed");
            Fail(session, run, "PreviewStopped", t.T(LocalStringKey.Ideation_PreviewStopped));
        }
        finally
        {
            // A cancellation the user did not ask for ends the run with its reason; a stop has set
            // the state already.
            if (session.Run == run && setup.IsCancellationRequested)
            {
                if (run.IsCancellationRequested && session.State is "Starting" or "Running")
                    Fail(session, run, "PreviewServiceShuttingDown", t.T(LocalStringKey.Ideation_PreviewServiceShuttingDown));
                else if (!run.IsCancellationRequested && !started)
                    Fail(session, run, "SetupTimedOut", t.T(LocalStringKey.Ideation_SetupTimedOut));
            }
        }
    }

    /// <summary>Stops the preview when no caller has asked about the session for the lease time.</summary>
    private static async Task WatchConnectionAsync(Session session, CancellationTokenSource run, ILocalizer t)
    {
        // Checks every 15 seconds, so a preview stops within about 15 seconds after the 2-minute
        // lease runs out.
        try
        {
            while (!run.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(15), run.Token);
                if (DateTime.UtcNow - session.LastSeenUtc <= ConnectionLease) continue;
                lock (session.Gate)
                {
                    // A later run has replaced this one, so this watcher has nothing left to stop.
                    if (session.Run != run) return;
                    session.Run = null;
                    session.PreviewUrl = "";
                    session.Reason = "ConnectionInterrupted";
                    SetPhase(session, "Off", "", t.T(LocalStringKey.Ideation_ConnectionInterrupted));
                }
                // Cancelled outside the gate, after the state has been set, so RunAsync's finally
                // block sees the run has been claimed.
                run.Cancel();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Claims and cancels the current run. Without a run, the state stays as it is.
    /// </summary>
    private static void StopRun(Session session, ILocalizer t)
    {
        CancellationTokenSource? run;
        lock (session.Gate)
        {
            run = session.Run;
            session.Run = null;
            if (run is null) return;
            // A stop during setup is reported as PreparationInterrupted; a stop while running
            // clears the reason and the message.
            var preparing = session.State == "Starting";
            session.PreviewUrl = "";
            session.Reason = preparing ? "PreparationInterrupted" : "";
            SetPhase(session, "Off", "", preparing ? t.T(LocalStringKey.Ideation_PreparationInterrupted) : "");
        }
        run.Cancel();
    }

    private static void Fail(Session session, CancellationTokenSource run, string reason, string message, string state = "Error")
    {
        lock (session.Gate)
        {
            // A failure from a run that no longer owns the session is ignored.
            if (session.Run != run) return;
            session.Run = null;
            session.PreviewUrl = "";
            session.Reason = reason;
            SetPhase(session, state, "", message);
        }
        run.Cancel();
    }

    private static void SetPhase(Session session, string state, string phase, string message)
    {
        // C# lock is reentrant, so callers already holding the gate can call this.
        lock (session.Gate)
        {
            session.State = state;
            session.Phase = phase;
            session.Message = message;
        }
    }

    /// <summary>
    /// Copies the change list, so callers never share the session's own list. ChangedFiles and
    /// Files carry the same paths.
    /// </summary>
    private static IdeationWorkspaceDto Snapshot(Session session)
    {
        lock (session.Gate)
        {
            return new IdeationWorkspaceDto
            {
                RunId = session.RunId,
                State = session.State,
                Phase = session.Phase,
                Message = session.Message,
                Reason = session.Reason,
                StartedAtUnixMs = session.StartedAtUnixMs,
                PreviewUrl = session.PreviewUrl,
                BaselineCommit = session.BaselineCommit,
                ChangedFiles = session.ChangedFiles.ToList(),
                Files = session.ChangedFiles.ToList(),
                HasEdits = session.ChangedFiles.Count > 0,
                DesignRevision = session.DesignRevision,
            };
        }
    }

    /// <summary>
    /// Keeps the session's state fields but marks the answer unsuccessful with the given reason.
    /// </summary>
    private static IdeationWorkspaceDto Refuse(Session session, string reason, string message)
    {
        var result = Snapshot(session);
        result.Success = false;
        result.Reason = reason;
        result.Message = message;
        return result;
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens.
    /// </summary>
    private static string ExperimentRoot(Guid id) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "rIDE", "Ideation", id.ToString("N"));

    /// <summary>
    /// Writes the baseline's react-app into a fresh experiment folder. Returns the refusal when there is
    /// nothing to copy.
    /// </summary>
    private static (string Reason, string Message)? CopyBaseline(Session session, string root, string projectRoot, string baseline, ILocalizer t)
    {
        // A project folder that is not a git repository gives BaselineUnavailable.
        Repository repository;
        try { repository = new Repository(projectRoot); }
        catch (RepositoryNotFoundException) { return ("BaselineUnavailable", t.T(LocalStringKey.Ideation_BaselineUnavailable)); }
        using (repository)
        {
            var commit = ResolveBaseline(repository, baseline);
            if (commit is null) return ("BaselineUnavailable", t.T(LocalStringKey.Ideation_BaselineUnavailable));
            // Without react-app/package.json there is nothing to preview.
            if (commit["react-app/package.json"] is null) return ("NoFrontendToPreview", t.T(LocalStringKey.Ideation_NoFrontendToPreview));

            // A copy cut off before its marker was written is started again from scratch.
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
            var files = new Dictionary<string, string?>(StringComparer.Ordinal);
            // Records each file under its repo-relative path, for example "react-app/src/App.tsx".
            WriteTree((Tree)commit["react-app"].Target, Path.Combine(root, "react-app"), "react-app/", files);
            // A fresh copy starts with an empty undo stack and no changes.
            lock (session.Gate)
            {
                session.Baseline = files;
                session.BaselineCommit = commit.Sha;
                session.HasBackend = commit["Services"] is not null;
                session.Undo.Clear();
                session.ChangedFiles = new();
            }
            // Written last, so the marker's presence means the copy is complete.
            File.WriteAllText(Path.Combine(root, BaselineMarker), commit.Sha);
        }
        return null;
    }

    /// <summary>
    /// Tries the name as given, then as a remote-tracking branch; for example, "main" falls back to
    /// "origin/main".
    /// </summary>
    private static Commit? ResolveBaseline(Repository repository, string baseline) =>
        repository.Lookup<Commit>(baseline) ?? repository.Lookup<Commit>("origin/" + baseline);

    private static void WriteTree(Tree tree, string directory, string prefix, Dictionary<string, string?> files)
    {
        Directory.CreateDirectory(directory);
        foreach (var entry in tree)
        {
            // Only subtrees and regular blobs are handled; symbolic links and any other entry
            // types are neither written nor recorded.
            if (entry.TargetType == TreeEntryTargetType.Tree)
            {
                WriteTree((Tree)entry.Target, Path.Combine(directory, entry.Name), prefix + entry.Name + "/", files);
            }
            else if (entry.TargetType == TreeEntryTargetType.Blob && entry.Mode != Mode.SymbolicLink)
            {
                var blob = (Blob)entry.Target;
                using (var content = blob.GetContentStream())
                using (var file = File.Create(Path.Combine(directory, entry.Name)))
                    content.CopyTo(file);
                // Binary blobs are written to disk but recorded as null, so they are never
                // compared.
                files[prefix + entry.Name] = blob.IsBinary ? null : blob.GetContentText();
            }
        }
    }

    /// <summary>After a restart the baseline is read again from the commit recorded in the folder.</summary>
    private static void EnsureBaselineLoaded(Session session, string root, string projectRoot)
    {
        // Returns early when a baseline is already loaded or there is no project folder.
        if (session.Baseline is not null || string.IsNullOrEmpty(projectRoot) || !Directory.Exists(projectRoot)) return;
        var sha = File.ReadAllText(Path.Combine(root, BaselineMarker)).Trim();
        using var repository = new Repository(projectRoot);
        var commit = repository.Lookup<Commit>(sha);
        // If the commit or its react-app tree is missing, the baseline stays null and Changes
        // reports nothing.
        if (commit?["react-app"]?.Target is not Tree tree) return;
        var files = new Dictionary<string, string?>(StringComparer.Ordinal);
        Collect(tree, "react-app/", files);
        lock (session.Gate)
        {
            // Keeps a baseline that another caller loaded in the meantime.
            session.Baseline ??= files;
            session.BaselineCommit = sha;
            session.HasBackend = commit["Services"] is not null;
            session.ChangedFiles = Changes(session, root).Select(c => c.Path).ToList();
        }

        static void Collect(Tree tree, string prefix, Dictionary<string, string?> files)
        {
            foreach (var entry in tree)
            {
                if (entry.TargetType == TreeEntryTargetType.Tree)
                    Collect((Tree)entry.Target, prefix + entry.Name + "/", files);
                else if (entry.TargetType == TreeEntryTargetType.Blob && entry.Mode != Mode.SymbolicLink)
                    files[prefix + entry.Name] = ((Blob)entry.Target).IsBinary ? null : ((Blob)entry.Target).GetContentText();
            }
        }
    }

    /// <summary>Text files of the experiment's react-app that differ from the baseline, by repo-relative path.</summary>
    private static List<(string Path, string? Before, string? After)> Changes(Session session, string root)
    {
        // Compares the react-app files on disk with the baseline. Each entry is an addition
        // (Before null), a modification, or a deletion (After null).
        var changes = new List<(string Path, string? Before, string? After)>();
        if (session.Baseline is null) return changes;
        var reactApp = Path.Combine(root, "react-app");
        var current = new Dictionary<string, string>(StringComparer.Ordinal);
        if (Directory.Exists(reactApp))
        {
            foreach (var file in Directory.EnumerateFiles(reactApp, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                // The install lock file and anything under node_modules, dist or .vite are never
                // counted as changes.
                if (relative == InstallLockFile || relative.Split('/').Any(part => SkippedFolders.Contains(part))) continue;
                var text = File.ReadAllText(file);
                // Files containing a NUL character are treated as binary and left out.
                if (!text.Contains('\0')) current[relative] = text;
            }
        }
        // Line endings are normalised, so a file that differs only by CRLF versus LF counts as
        // unchanged. Baseline binaries (null) are never reported as modified.
        foreach (var (path, text) in current.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            if (!session.Baseline.TryGetValue(path, out var before))
                changes.Add((path, null, text));
            else if (before is not null && Normalize(before) != Normalize(text))
                changes.Add((path, before, text));
        }
        foreach (var (path, before) in session.Baseline.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            // The File.Exists check keeps a file that is present but was skipped as binary from
            // counting as deleted.
            if (before is not null && path != InstallLockFile && !current.ContainsKey(path) && !File.Exists(Path.Combine(root, path)))
                changes.Add((path, before, null));
        }
        return changes;
    }

    /// <summary>Lays the design over the experiment; where the user's edits and the design disagree, the edits stay.</summary>
    private static void ApplyDesign(string root, DesignSnapshotDto design)
    {
        // Paths outside react-app are skipped. Only Merged or Remaining outcomes write, and a null
        // merged content deletes the file.
        foreach (var file in design.Files)
        {
            var full = ToExperimentPath(root, file.Path);
            if (full is null) continue;
            var current = File.Exists(full) ? File.ReadAllText(full) : null;
            var merge = DesignMergeEngine.MergeFile(file.Path, current, file.BaseContent, file.Content);
            if (merge.Outcome == DesignMergeOutcome.Merged || merge.Outcome == DesignMergeOutcome.Remaining)
                WriteOrDelete(full, merge.MergedContent);
        }
    }

    /// <summary>A repo-relative react-app path for a path given with or without its "react-app/" prefix; null if it leaves react-app.</summary>
    private static string? ToReactAppPath(string path)
    {
        // Example: "src\App.tsx" becomes "react-app/src/App.tsx". "react-app/../x", "a//b", an
        // empty path and "node_modules/x" all give null.
        var normalized = path.Replace('\\', '/').TrimStart('/');
        if (!normalized.StartsWith("react-app/", StringComparison.Ordinal)) normalized = "react-app/" + normalized;
        var parts = normalized.Split('/');
        if (parts.Any(part => part is ".." or "." or "") || parts.Any(part => SkippedFolders.Contains(part))) return null;
        return normalized;
    }

    private static string? ToExperimentPath(string root, string repoRelativePath)
    {
        var relative = ToReactAppPath(repoRelativePath);
        return relative is null ? null : Path.Combine(root, relative);
    }

    private static void WriteOrDelete(string fullPath, string? content)
    {
        if (content is null)
        {
            File.Delete(fullPath);
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // Written as UTF-8 without a byte order mark.
        File.WriteAllText(fullPath, content, new UTF8Encoding(false));
    }

    /// <summary>
    /// Used only for comparison; files keep their own line endings on disk.
    /// </summary>
    private static string Normalize(string text) => text.Replace("\r\n", "\n");

    /// <summary>The stopped preview may hold files for a moment after it is cancelled.</summary>
    private static async Task DeleteWhenFreeAsync(string root)
    {
        // Up to 11 attempts with 500 ms between them, about 5 seconds in all; the exception from
        // the final attempt propagates to the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                Directory.Delete(root, recursive: true);
                return;
            }
            catch (IOException) when (attempt < 10)
            {
                await Task.Delay(500);
            }
            catch (UnauthorizedAccessException) when (attempt < 10)
            {
                await Task.Delay(500);
            }
        }
    }
}
