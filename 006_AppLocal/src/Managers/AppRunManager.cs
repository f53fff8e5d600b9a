/*
 * Runs one local app at a time. A start request is checked, the development certificate is probed,
 * and the project and its secrets are fetched from the cloud service. The start then claims a
 * per-project lock file and launches a backend loop and a frontend loop on background tasks. Each
 * loop reads an event stream from a process accessor and turns every event into updates of the
 * shared subsystem status, problem list, log tails and next-step hint, all guarded by one lock
 * object. The frontend loop waits on completion sources that the backend loop fills with its port
 * and base URL. Callers watch through StreamRunAsync, which polls an aggregate snapshot each
 * second, while TurnOffAsync funnels every stop into a single shutdown task that cancels the
 * loops, kills the processes and puts the run back as on if cleanup cannot be verified.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Exceptions;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.Localization;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.BuildAndRun;
using Contracts.Dto.ProjectManager;
using Contracts.Dto.Tasks;

namespace App.Local.Managers;

public class AppRunManager : IManagerService, IAsyncDisposable
{
  /// <summary>
  /// Immutable per-side status, replaced whole with `with` expressions under _lock, so a reader
  /// holding the lock sees consistent values.
  /// </summary>
  private sealed record SubsystemStatus(
    SubsystemState State,
    string? Url = null,
    int? Port = null,
    string? LastError = null,
    string? LastEvent = null,
    int RestartCount = 0);

  /// <summary>
  /// Guards every mutable field below. Monitor locks are reentrant, so helpers that lock again can
  /// be called from code that already holds it.
  /// </summary>
  private readonly object _lock = new();
  /// <summary>
  /// Process objects opened by TrackProcess. They are disposed only after a verified stop or a
  /// terminal startup failure, and they are the first targets of process-tree killing during
  /// shutdown.
  /// </summary>
  private readonly List<Process> _trackedProcesses = new();
  /// <summary>
  /// FIFO of run ids named by stop requests. A start whose ClientRunId is in here returns an Unset
  /// snapshot instead of launching. TurnOffAsync caps it at 256 entries.
  /// </summary>
  private readonly Queue<string> _cancelledStarts = new();
  /// <summary>
  /// Number of live StreamRunAsync enumerations per run id. When it drops to zero for a run that is
  /// on, a delayed automatic stop is scheduled.
  /// </summary>
  private readonly Dictionary<string, int> _runObservers = new();
  /// <summary>
  /// Grace-period token sources per run id. An observer that comes back cancels and removes its
  /// entry, which stops the pending automatic stop.
  /// </summary>
  private readonly Dictionary<string, CancellationTokenSource> _disconnectStops = new();
  /// <summary>
  /// True from the moment TurnOffCoreAsync takes the run down until cleanup is verified. During
  /// that time fresh starts are refused, and ToAggregateDto reports Stopping.
  /// </summary>
  private bool _isStopping;
  private Task? _shutdownTask;

  private SubsystemStatus _be = new(SubsystemState.Unset);
  private SubsystemStatus _fe = new(SubsystemState.Unset);

  private readonly List<ProblemDto> _problems = new();
  private readonly List<string> _backendLogTail = new();
  private readonly List<string> _frontendLogTail = new();
  private readonly List<ProblemDto> _lastFrontendTypeScriptProblems = new();

  private string? _runId;
  private Guid? _activeProjectId;
  /// <summary>
  /// Counter copied into status DTOs. ToAggregateDto, EnqueueSnapshot and the precondition
  /// snapshots all increment it, so successive snapshots never share a revision.
  /// </summary>
  private long _revision;
  /// <summary>
  /// Incremented by each TurnOffAsync call that is not ignored. A start captures it on entry and
  /// compares it again after its awaited cloud calls, to detect a stop that arrived in between.
  /// </summary>
  private long _stopGeneration;
  private readonly SourceControlEngine _sourceControlEngine;
  private readonly CloudServiceAccessor _cloudServiceAccessor;
  private readonly LocalizerFactory _localizerFactory;

  /// <summary>
  /// Set true when a start claims the run. It is cleared by TurnOffCoreAsync or by a terminal
  /// startup failure, and restored if shutdown cannot be verified.
  /// </summary>
  private volatile bool _isOn;
  /// <summary>
  /// Identifies the current run. Async continuations compare their captured source with
  /// ReferenceEquals to tell whether they still belong to the active run.
  /// </summary>
  private CancellationTokenSource? _masterCts;
  private Task? _backendTask;
  private Task? _frontendTask;

  /// <summary>
  /// The backend loop completes this with the chosen port, or with 0 if the loop ends before
  /// choosing one; the frontend loop waits on it before launching. RunContinuationsAsynchronously
  /// keeps the frontend continuation off the thread that calls SetResult.
  /// </summary>
  private TaskCompletionSource<int>? _backendPortTcs;
  /// <summary>
  /// Completed with the normalized listening URL once the backend reports that it has started. The
  /// frontend loop waits up to 45 seconds for it.
  /// </summary>
  private TaskCompletionSource<string?>? _backendBaseUrlTcs;
  /// <summary>
  /// Set when the backend reports a denied development certificate. FinalizeCompletedRunAsync then
  /// tears the run down instead of leaving it on with a problem.
  /// </summary>
  private bool _stopAfterStartupFailure;
  /// <summary>
  /// Survives that teardown, so the aggregate shows Error while the run is off. The next
  /// TurnOffCoreAsync clears it.
  /// </summary>
  private bool _hasTerminalStartupFailure;
  private int? _backendProcessId;
  private int? _frontendProcessId;
  private int? _electronProcessId;
  private IDisposable? _electronJob;
  /// <summary>
  /// Exclusive handle on the per-project lock file. Keeping it open is what makes a second claim
  /// for the same project fail.
  /// </summary>
  private FileStream? _projectRunLock;
  private string? _activeRunMarker;

  private int _backendPort;
  private string? _backendUrl;
  private string? _frontendUrl;
  private bool _isDesktopElectronProject;
  private bool _isDesignPreview;
  private bool _startedWithoutSecrets;
  /// <summary>
  /// Until the first TypeScript diagnostics batch arrives, a started frontend is reported as
  /// Starting rather than Running, except in design preview.
  /// </summary>
  private bool _hasReceivedTypeScriptDiagnosticsSnapshot;

  private NextStepDto? _nextStep;

  private string? _activeProjectName;

  /// <summary>
  /// Maximum number of lines kept in each log tail; PushLogLine drops the oldest lines beyond it.
  /// </summary>
  private const int LogTailLimit = 200;
  private const string SetupCodeDevCert = "dev-cert";
  private const string SetupCodeNpmInstall = "npm-install";

  /// <summary>
  /// WithRunNotes appends this line to both log tails when the run started without its secrets.
  /// </summary>
  private const string StartedWithoutSecretsLogLine =
    "ZensaVex could not load this app's secret configuration, so the app started without it. Features that need those values will fail; stopping and starting the app retries loading them.";

  public AppRunManager(SourceControlEngine sourceControlEngine, CloudServiceAccessor cloudServiceAccessor, LocalizerFactory localizerFactory)
  {
    _sourceControlEngine = sourceControlEngine;
    _cloudServiceAccessor = cloudServiceAccessor;
    _localizerFactory = localizerFactory;
  }

  private ILocalizer CreateLocalizer() => _localizerFactory.Create();

  public IAsyncEnumerable<AppRunStatusDto> RunAndStreamStatusAsync(StartAppRunRequestDto request) => RunAndStreamStatusCoreAsync(request);

  /// <summary>
  /// The enumerator token belongs to the consumer. Cancelling it ends the streaming only; a
  /// launched run keeps going until a stop or until the disconnect grace period runs out.
  /// </summary>
  private async IAsyncEnumerable<AppRunStatusDto> RunAndStreamStatusCoreAsync(
    StartAppRunRequestDto request,
    [EnumeratorCancellation] CancellationToken cancellationToken = default)
  {
    var loc = CreateLocalizer();

    // This check comes before the null check. With a null request the condition is false, so a
    // null request still reaches the ArgumentNullException below.
    if (request?.ClientRunId != null && !Guid.TryParse(request.ClientRunId, out _))
    {
      throw new ArgumentException("ClientRunId must be a UUID.");
    }

    if (request is null)
    {
      throw new ArgumentNullException(nameof(request));
    }

    if (string.IsNullOrWhiteSpace(request.ProjectName))
    {
      throw new ArgumentException(loc.T(LocalStringKey.AppRun_ProjectNameRequired), nameof(request));
    }

    AppRunStatusDto? startingSnapshot = null;
    CancellationTokenSource? runCancellation = null;
    string? runId = null;
    AppRunStatusDto? preconditionFailureSnapshot = null;
    long stopGenerationAtStart;

    // The first pass under the lock picks one outcome: reply with a failure snapshot, attach to an
    // existing run, throw, or go on to launch. The stop generation is captured here so the second
    // pass can detect a stop that arrived during the awaits.
    lock (_lock)
    {
      stopGenerationAtStart = _stopGeneration;

      // A fresh start whose client id was already named by a stop ends at once with an Unset
      // snapshot, so a stop sent before the start cannot be overtaken by it.
      if (request.ExpectedRunId is null && request.ClientRunId is not null && _cancelledStarts.Contains(request.ClientRunId))
      {
        preconditionFailureSnapshot = new AppRunStatusDto { ProjectId = request.ProjectId, RunId = request.ClientRunId, Revision = ++_revision, Overall = AppOverallState.Unset, TimestampUtc = DateTime.UtcNow };
      }

      // A reattach, meaning a request with ExpectedRunId set, fails if that run is no longer
      // current, or if nothing is on and nothing is stopping.
      if (request.ExpectedRunId is not null && (request.ExpectedRunId != _runId || !_isOn && !_isStopping))
      {
        preconditionFailureSnapshot = new AppRunStatusDto { ProjectId = request.ProjectId, RunId = request.ExpectedRunId, Revision = ++_revision, Overall = AppOverallState.Unset, TimestampUtc = DateTime.UtcNow };
      }

      // A fresh start during a stop is rejected. A reattach is allowed and streams the stopping
      // state until the stop finishes.
      if (preconditionFailureSnapshot is null && _isStopping)
      {
        if (request.ExpectedRunId is null)
        {
          throw new UserFacingException("The previous run is still stopping.");
        }
        startingSnapshot = ToAggregateDto();
      }

      // A request for the same project name, compared case-insensitively, attaches to the running
      // run. A different name is rejected, because only one run exists at a time.
      if (preconditionFailureSnapshot is null && _isOn)
      {
        if (string.Equals(request.ProjectName, _activeProjectName, StringComparison.OrdinalIgnoreCase))
        {
          startingSnapshot = ToAggregateDto();
        }
        else
        {
          throw new UserFacingException(loc.T(LocalStringKey.AppRun_ApplicationAlreadyOn));
        }
      }
    }

    if (preconditionFailureSnapshot is not null)
    {
      yield return preconditionFailureSnapshot;
      yield break;
    }

    if (startingSnapshot is not null)
    {
      await foreach (var status in StreamRunAsync(startingSnapshot.RunId, cancellationToken))
      {
        yield return status;
      }

      yield break;
    }

    var projectRootPath = ProjectPathHelper.GetProjectRoot(request.ProjectName);
    ProjectFullDto? project = null;
    var isDesktopElectronProject = false;
    // Cloud lookups happen only when a non-empty project id is supplied. Without one there is no
    // design preview, no versions-flow handling and no secrets. WaitAsync bounds the lookup to 30
    // seconds and throws on timeout.
    if (request.ProjectId is { } projectId && projectId != Guid.Empty)
    {
      project = await _cloudServiceAccessor.InvokeCloudMethodAsync<ProjectFullDto>(
        "ProjectManager", nameof(IProjectManager.GetProjectFull),
        new ProjectIdDto { ProjectId = projectId }, false, false).WaitAsync(TimeSpan.FromSeconds(30), cancellationToken)
      ?? throw new InvalidOperationException("Project not found.");
      isDesktopElectronProject = project.Flavor?.IsDesktopElectron == true;
    }
    var isDesignPreview = project is not null && IsDesignPreview(project, request.TaskId);
    bool needsTrust;
    // A FileNotFoundException from the probe counts as no trust needed. Design preview skips the
    // probe entirely, since it starts no backend.
    try
    {
      needsTrust = !isDesignPreview && !DotnetProcessAccessor.IsDevelopmentCertificateTrusted(loc);
    }
    catch (FileNotFoundException)
    {
      needsTrust = false;
    }
    catch
    {
      // Fail closed on unknown probe failures.
      needsTrust = true;
    }

    // This warning snapshot ends the stream. The client proceeds by sending the request again with
    // ContinueAfterDevCertificateWarning set.
    if (needsTrust && !request.ContinueAfterDevCertificateWarning)
    {
      var message = loc.T(LocalStringKey.AppRun_DevCertTrustWarningStatus);
      yield return new AppRunStatusDto
      {
        Overall = AppOverallState.Unset,
        IsOn = false,
        TimestampUtc = DateTime.UtcNow,
        Backend = new SubsystemSummaryDto { State = SubsystemState.Unset, LastEvent = message },
        Frontend = new SubsystemSummaryDto { State = SubsystemState.Unset, LastEvent = message },
        RequiresDevCertificateTrustWarning = true,
        Checklist = new List<string> { message }
      };
      yield break;
    }

    TaskSecretsForLocalRunDto? secrets = null;
    var continueWithoutSecrets = false;
    if (project is not null && !isDesignPreview)
    {
      // For versions-flow projects, local development backing values are cleared before every
      // start, and a development environment that is not ready stops the start here.
      if (project.UseVersionFlow == true)
      {
        ConfigEngine.ClearDevelopmentBackingValues(projectRootPath);

        if (!project.IsDevelopmentEnvironmentReady)
        {
          throw new UserFacingException(
            "Finish Test setup from Project Home before building or running locally.");
        }
      }

      // Secrets live on the server. Never start a versions-flow project without them — no
      // local fallback. (Projects without versions-flow may start without secrets on failure.)
      secrets = await GetLocalRunSecretsAsync(project, request, TimeSpan.FromSeconds(30), cancellationToken);
      // Null is only possible for projects without versions-flow, because GetLocalRunSecretsAsync
      // rethrows for versions-flow projects. The flag later adds the warning line to the log
      // tails.
      continueWithoutSecrets = secrets is null;
    }

    // The marker derived from the project root names the lock file. It is also the command-line
    // fragment used to find and kill leftover node and cmd processes.
    var runMarker = ProcessUtilities.CreateProjectRunMarker(projectRootPath);
    FileStream? claimedRunLock = null;
    IOException? runLockConflict = null;
    // The second pass repeats the checks, because stops and other starts may have run during the
    // awaits. A changed stop generation, or a client id cancelled meanwhile, turns this start into
    // an Unset snapshot.
    lock (_lock)
    {
      cancellationToken.ThrowIfCancellationRequested();
      if (_isStopping)
      {
        throw new UserFacingException("The previous run is still stopping.");
      }
      if (stopGenerationAtStart != _stopGeneration || (request.ExpectedRunId is null && request.ClientRunId is not null && _cancelledStarts.Contains(request.ClientRunId)))
      {
        preconditionFailureSnapshot = new AppRunStatusDto { ProjectId = request.ProjectId, RunId = request.ClientRunId, Revision = ++_revision, Overall = AppOverallState.Unset, TimestampUtc = DateTime.UtcNow };
      }
      else if (_isOn)
      {
        if (string.Equals(request.ProjectName, _activeProjectName, StringComparison.OrdinalIgnoreCase))
        {
          startingSnapshot = ToAggregateDto();
        }
        else
        {
          throw new UserFacingException(loc.T(LocalStringKey.AppRun_ApplicationAlreadyOn));
        }
      }
      else
      {
        // An IOException means the lock file is already open elsewhere. Below it is reported as
        // "already on", with the exception attached as the inner exception.
        try
        {
          claimedRunLock = AcquireProjectRunLock(runMarker);
        }
        catch (IOException ex)
        {
          runLockConflict = ex;
        }

        if (claimedRunLock is not null)
        {
          // Claimed synchronously so two simultaneous start requests cannot both succeed.
          _isOn = true;
          // ClientRunId becomes the run id when it is given, so a stop sent with that id before
          // streaming starts still targets this run. Otherwise a new GUID is used, formatted as 32
          // hex digits.
          _runId = runId = request.ClientRunId ?? Guid.NewGuid().ToString("N");
          _activeProjectId = request.ProjectId;
          _masterCts = runCancellation = new CancellationTokenSource();
          _problems.Clear();
          _nextStep = null;
          _backendUrl = null;
          _frontendUrl = null;
          _backendLogTail.Clear();
          _frontendLogTail.Clear();
          _startedWithoutSecrets = false;
          _be = new SubsystemStatus(SubsystemState.Starting);
          _fe = new SubsystemStatus(SubsystemState.Unset);
          _stopAfterStartupFailure = false;
          _hasTerminalStartupFailure = false;
          _projectRunLock = claimedRunLock;
          _activeRunMarker = runMarker;
          _activeProjectName = request.ProjectName;
        }
      }
    }

    if (startingSnapshot is not null)
    {
      await foreach (var status in StreamRunAsync(startingSnapshot.RunId, cancellationToken))
      {
        yield return status;
      }

      yield break;
    }

    if (preconditionFailureSnapshot is not null)
    {
      yield return preconditionFailureSnapshot;
      yield break;
    }

    if (runLockConflict is not null)
    {
      throw new UserFacingException(
        loc.T(LocalStringKey.AppRun_ApplicationAlreadyOn), runLockConflict);
    }

    var normalizeCleanupFailure = false;
    // Leftover node and cmd processes from an earlier run of this project are killed, but only
    // while this start still owns the run. If killing fails, the run stays on with a frontend
    // runtime problem and the stream reports that instead of launching.
    lock (_lock)
    {
      if (ReferenceEquals(_masterCts, runCancellation))
      {
        try
        {
          ProcessUtilities.KillProcessesByCommandFragment(runMarker, "node", "cmd");
        }
        catch (Exception ex)
        {
          normalizeCleanupFailure = true;
          AddRuntimeProblem(ProblemTarget.Frontend, "Previous app processes could not be cleaned up: " + ex.Message);
        }
      }
    }

    if (normalizeCleanupFailure)
    {
      await foreach (var status in StreamRunAsync(runId!, cancellationToken))
      {
        yield return status;
      }
      yield break;
    }

    lock (_lock)
    {
      // A stop may have arrived after the run was claimed; re-check before launching.
      if (!_isOn || !ReferenceEquals(_masterCts, runCancellation))
      {
        // A stop got in after the claim, so the caller gets one final snapshot, showing Stopping
        // or Unset, and nothing is launched.
        startingSnapshot = new AppRunStatusDto
        {
          Overall = _isStopping ? AppOverallState.Stopping : AppOverallState.Unset,
          IsOn = false,
          TimestampUtc = DateTime.UtcNow,
          Backend = new SubsystemSummaryDto { State = SubsystemState.Unset },
          Frontend = new SubsystemSummaryDto { State = SubsystemState.Unset },
          ProjectId = request.ProjectId,
          RunId = runId,
          Revision = ++_revision,
          RequiresDevCertificateTrustWarning = false,
          Checklist = new List<string>()
        };
      }
      else
      {
      // New completion sources for each run, so this run's frontend never sees a port or URL from
      // a previous run.
      _backendPortTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
      _backendBaseUrlTcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
      _backendPort = 0;
      _backendUrl = null;
      _frontendUrl = null;
      _backendProcessId = null;
      _frontendProcessId = null;
      _electronProcessId = null;
      try { _electronJob?.Dispose(); } catch { /* best-effort */ }
      _electronJob = null;
      _isDesktopElectronProject = isDesktopElectronProject;
      _isDesignPreview = isDesignPreview;
      _hasReceivedTypeScriptDiagnosticsSnapshot = false;
      _lastFrontendTypeScriptProblems.Clear();
      _problems.Clear();
      _nextStep = null;
      _backendLogTail.Clear();
      _frontendLogTail.Clear();
      _startedWithoutSecrets = continueWithoutSecrets;
      // In design preview no backend is started, so the backend stays Unset and ComputeOverall
      // judges the run by the frontend alone.
      _be = _be with { State = isDesignPreview ? SubsystemState.Unset : SubsystemState.Starting, LastEvent = isDesignPreview ? null : loc.T(LocalStringKey.AppRun_StartingBackend) };
      _fe = _fe with { State = SubsystemState.Starting, LastEvent = isDesignPreview ? null : loc.T(LocalStringKey.AppRun_WaitingForBackendPort) };

      EnqueueSnapshot(loc.T(LocalStringKey.AppRun_SwitchOn));

      // Copied into locals so the lambdas capture this run's values rather than fields that a
      // later stop may reset.
      var taskSecrets = secrets;
      var isDesign = isDesignPreview;
      var runCts = _masterCts!;
      // Design preview puts a completed task where the backend loop would be. The frontend loop,
      // given isDesign, skips waiting for the port.
      var backendTask = isDesign ? Task.CompletedTask : Task.Run(() => BackendLoopAsync(projectRootPath, taskSecrets?.BackEndEnvVars, runCts.Token));
      var frontendTask = Task.Run(() => FrontendLoopAsync(projectRootPath, taskSecrets?.FrontEndEnvVars, runCts.Token, isDesign));
      _backendTask = backendTask;
      _frontendTask = frontendTask;
      // Not awaited. It watches both loops, and the captured source lets it check that it still
      // belongs to the current run when they finish.
      _ = FinalizeCompletedRunAsync(backendTask, frontendTask, runCts);
      }
    }

    if (startingSnapshot is not null)
    {
      yield return startingSnapshot;
      yield break;
    }

    // Normal start path: stream snapshots of the new run until it is off and not stopping.
    await foreach (var status in StreamRunAsync(runId!, cancellationToken))
    {
      yield return status;
    }
  }

  public Task<AppRunStatusDto> GetStatusAsync(GetAppRunStatusRequestDto request)
  {
    var loc = CreateLocalizer();

    if (request is null)
    {
      throw new ArgumentNullException(nameof(request));
    }

    if (string.IsNullOrWhiteSpace(request.ProjectName))
    {
      throw new ArgumentException(loc.T(LocalStringKey.AppRun_ProjectNameRequired), nameof(request));
    }

    lock (_lock)
    {
      // Any project other than the active one gets an off snapshot rather than the active run's
      // state.
      return Task.FromResult(string.Equals(request.ProjectName, _activeProjectName, StringComparison.OrdinalIgnoreCase) ? ToAggregateDto() : CreateOffStatusDto());
    }
  }

  public Task<AppRunStatusDto> GetLatestStatusAsync()
  {
    lock (_lock)
    {
      return Task.FromResult(ToAggregateDto());
    }
  }

  /// <summary>
  /// Snapshot used for inactive projects. Revision and RunId keep their defaults, and the ProjectId
  /// is not set.
  /// </summary>
  private static AppRunStatusDto CreateOffStatusDto() => new()
  {
    Overall = AppOverallState.Unset,
    IsOn = false,
    TimestampUtc = DateTime.UtcNow,
    Backend = new SubsystemSummaryDto { State = SubsystemState.Unset },
    Frontend = new SubsystemSummaryDto { State = SubsystemState.Unset }
  };

  /// <summary>
  /// A stop that names a run id records it first, so a start with that client id that has not yet
  /// claimed the run will abort. With 257 ids recorded, the oldest is dropped, leaving 256. A stop
  /// naming another run returns without touching the current one, and concurrent stops share the
  /// pending shutdown task.
  /// </summary>
  public Task TurnOffAsync(StopAppRunRequestDto? request = null)
  {
    lock (_lock)
    {
      if (request?.RunId is string requestedRunId)
      {
        if (!_cancelledStarts.Contains(requestedRunId)) _cancelledStarts.Enqueue(requestedRunId);
        while (_cancelledStarts.Count > 256) _cancelledStarts.Dequeue();
        if (requestedRunId != _runId) return Task.CompletedTask;
      }

      _stopGeneration++;
      return _shutdownTask is { IsCompleted: false } ? _shutdownTask : _shutdownTask = TurnOffCoreAsync();
    }
  }

  /// <summary>
  /// First the run state is moved into locals under the lock and the loops are cancelled. Then it
  /// waits up to 15 seconds, kills tracked process trees and marker-matched processes, verifies
  /// none remain, waits up to 5 more seconds and marks the run stopped. Any exception leaves
  /// _isStopping true, and the finally block uses that to restore the run as on.
  /// </summary>
  private async Task TurnOffCoreAsync()
  {
    var loc = CreateLocalizer();
    CancellationTokenSource? traceCts;
    Task? backendTask;
    Task? frontendTask;
    int? backendPid;
    int? frontendPid;
    int? electronPid;
    string? runMarker;
    FileStream? runLock;

    lock (_lock)
    {
      // Nothing is on. After a terminal startup failure the status is reset and shown as off; in
      // every other case only a lock file left behind is released.
      if (!_isOn)
      {
        if (_hasTerminalStartupFailure)
        {
          _hasTerminalStartupFailure = false;
          _problems.Clear();
          _nextStep = null;
          _be = new SubsystemStatus(SubsystemState.Unset);
          _fe = new SubsystemStatus(SubsystemState.Unset);
          _projectRunLock?.Dispose();
          _projectRunLock = null;
          _activeRunMarker = null;
          EnqueueSnapshot(loc.T(LocalStringKey.AppRun_SwitchOff));
          return;
        }
        _projectRunLock?.Dispose();
        _projectRunLock = null;
        _activeRunMarker = null;
        return;
      }

      // These flip before any cleanup, so new fresh starts are refused and streams show Stopping
      // at once.
      _isOn = false;
      _isStopping = true;
      _stopAfterStartupFailure = false;
      _hasTerminalStartupFailure = false;

      _be = _be with { State = SubsystemState.Stopped, LastEvent = loc.T(LocalStringKey.AppRun_Stopping) };
      _fe = _fe with { State = SubsystemState.Stopped, LastEvent = loc.T(LocalStringKey.AppRun_Stopping) };

      EnqueueSnapshot(loc.T(LocalStringKey.AppRun_SwitchOff));

      // Everything cleanup or restoration needs is copied into locals, and the fields are cleared
      // so the loops' late events no longer find completion sources.
      traceCts = _masterCts;
      backendTask = _backendTask;
      frontendTask = _frontendTask;
      backendPid = _backendProcessId;
      frontendPid = _frontendProcessId;
      electronPid = _electronProcessId;
      runMarker = _activeRunMarker;
      _activeRunMarker = null;
      runLock = _projectRunLock;
      _projectRunLock = null;
      _masterCts = null;
      _backendTask = null;
      _frontendTask = null;
      _backendPortTcs = null;
      _backendBaseUrlTcs = null;
    }

    try
    {
    try
    {
      traceCts?.Cancel();
    }
    catch
    {
      // ignore
    }

    try
    {
      await Task.WhenAll(backendTask ?? Task.CompletedTask, frontendTask ?? Task.CompletedTask).WaitAsync(TimeSpan.FromSeconds(15));
    }
    catch
    {
      // Ignore faults/cancellation here; process termination below is the authoritative cleanup.
    }

    // Killing happens under the lock, so TrackProcess cannot add to the list while it is being
    // iterated.
    var cleanupFailures = new List<Exception>();
    lock (_lock)
    {
      try { _electronJob?.Dispose(); _electronJob = null; } catch (Exception ex) { cleanupFailures.Add(ex); }
      foreach (var process in _trackedProcesses)
      {
        try { ProcessUtilities.KillProcessTree(process); } catch (Exception ex) { cleanupFailures.Add(ex); }
      }
    }

    var stillRunning = new List<string>();
    lock (_lock)
    {
      foreach (var process in _trackedProcesses)
      {
        if (!process.HasExited) stillRunning.Add($"process(pid={process.Id})");
      }
    }
    // Node and cmd processes started by the frontend may not belong to the tracked trees, so the
    // run marker finds them by command line, and any still found afterwards count as running.
    if (!string.IsNullOrWhiteSpace(runMarker))
    {
      try { ProcessUtilities.KillProcessesByCommandFragment(runMarker!, "node", "cmd"); } catch (Exception ex) { cleanupFailures.Add(ex); }
      var descendants = ProcessUtilities.GetProcessIdsByCommandFragment(runMarker!, "node", "cmd");
      if (descendants.Count > 0) stillRunning.Add($"frontend descendants(pids={string.Join(",", descendants)})");
    }
    // Both throws happen before _isStopping is cleared, so the finally block restores the run and
    // records a retry problem.
    if (cleanupFailures.Count > 0) throw new AggregateException("App shutdown could not be verified.", cleanupFailures);
    if (stillRunning.Count > 0) throw new InvalidOperationException($"Failed to stop: {string.Join(", ", stillRunning)} is still running.");

    try
    {
      await Task.WhenAll(backendTask ?? Task.CompletedTask, frontendTask ?? Task.CompletedTask).WaitAsync(TimeSpan.FromSeconds(5));
    }
    catch
    {
      // Process termination remains authoritative.
    }

    // Workers still running after their processes were killed mean shutdown is not complete.
    // Throwing here takes the restore path as well.
    lock (_lock)
    {
      if ((backendTask is not null && !backendTask.IsCompleted) ||
          (frontendTask is not null && !frontendTask.IsCompleted))
      {
        throw new InvalidOperationException("Run workers have not finished shutting down.");
      }
      _isStopping = false;
      foreach (var process in _trackedProcesses) process.Dispose();
      _trackedProcesses.Clear();
      _be = _be with { State = SubsystemState.Stopped, LastEvent = loc.T(LocalStringKey.AppRun_Stopped) };
      _fe = _fe with { State = SubsystemState.Stopped, LastEvent = loc.T(LocalStringKey.AppRun_Stopped) };
      EnqueueSnapshot(loc.T(LocalStringKey.AppRun_AllProcessesStopped));
    }
    }
    finally
    {
      lock (_lock)
      {
        // _isStopping still being true means an exception escaped above. The run is put back as
        // on, with a problem asking for a retry. Otherwise the lock file handle is closed, freeing
        // the project for the next run.
        if (_isStopping)
        {
          _projectRunLock = runLock;
          _activeRunMarker = runMarker;
          _backendProcessId = backendPid;
          _frontendProcessId = frontendPid;
          _electronProcessId = electronPid;
          _backendTask = backendTask;
          _frontendTask = frontendTask;
          _masterCts = traceCts;
          _isOn = true;
          _isStopping = false;
          _problems.Add(new ProblemDto { Kind = ProblemKind.BackendRuntimeError, Target = ProblemTarget.Backend, Message = "Shutdown did not complete. Retry stopping the app." });
        }
        else
        {
          runLock?.Dispose();
        }
      }
    }
  }

  /// <summary>
  /// Both dispose paths call TurnOffAsync without a run id, so they stop whatever run is current.
  /// </summary>
  [InternalOnly]
  public async Task DisposeAsync()
  {
    await TurnOffAsync();
  }

  async ValueTask IAsyncDisposable.DisposeAsync()
  {
    await TurnOffAsync();
  }

  /// <summary>
  /// Maps backend process events onto the shared status. Three setup failures and termination end
  /// the loop. Every exit path completes the port source with 0 if no port was announced, so the
  /// frontend loop is never left waiting for a port.
  /// </summary>
  private async Task BackendLoopAsync(string? projectRoot, Dictionary<string, string>? extraEnv, CancellationToken ct)
  {
    var loc = await _localizerFactory.CreateAsync();

    int restartCount = 0;
    bool portAnnounced = false;

    try
    {
      await foreach (var ev in DotnetProcessAccessor.RunProjectBackend(projectRoot!, ct, loc, extraEnv).WithCancellation(ct))
      {
        switch (ev)
        {
          case ToolsNotInstalledEvent tools:
            AddSetupProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_ToolsNotInstalled), Safe(tools)));
            if (!portAnnounced) TrySetPort(0);
            return;

          // Only a denied certificate asks for the whole run to be torn down. Missing tools and a
          // failed restore leave the run on with a setup problem.
          case UserDeniedCertificateEvent cert:
            AddSetupProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_DevCertNotTrusted), Safe(cert)), SetupCodeDevCert);
            MarkStartupFailureForShutdown();
            if (!portAnnounced) TrySetPort(0);
            return;

          case DotnetRestoreFailedEvent restore:
            AddSetupProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_RestoreFailed), Safe(restore)));
            if (!portAnnounced) TrySetPort(0);
            return;

          case PortSelectedEvent p:
            // The port is stored before the source completes, so the note and the checklist can
            // show it.
            _backendPort = p.Port;
            TrySetPort(p.Port);
            portAnnounced = true;
            SetBackendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendPortSelected), p.Port));
            break;

          // The pid is recorded and its handle opened at once, so shutdown can kill the process
          // even if it started while a stop was underway.
          case BackendProcessStartedEvent bpid:
            lock (_lock)
            {
              _backendProcessId = bpid.ProcessId;
              TrackProcess(bpid.ProcessId);
            }
            break;

          case BuildErrorEvent buildErr:
            AddBackendBuildProblem(buildErr);
            break;

          case BuildWarningEvent buildWarn:
            var warnText = FormatDiag(buildWarn.FilePath, buildWarn.LineNumber, buildWarn.ColumnNumber, buildWarn.ErrorCode, buildWarn.Message);
            SetBackendNote(warnText);
            AppendBackendLog("warning" + (string.IsNullOrWhiteSpace(buildWarn.ErrorCode) ? "" : " " + buildWarn.ErrorCode) + ": " + warnText);
            break;

          // A cleared build marks the backend running again with its last known URL and drops all
          // backend problems.
          case BackendBuildClearedEvent buildCleared:
            SetBackendRunning(_backendUrl, restartCount);
            ClearProblemsFor(ProblemTarget.Backend);
            if (!string.IsNullOrWhiteSpace(buildCleared.Message)) { SetBackendNote(buildCleared.Message); AppendBackendLog(buildCleared.Message); }
            break;

          case ProcessRestartedEvent pr:
            restartCount++;
            SetBackendStarting(string.Format(loc.T(LocalStringKey.AppRun_HotReloadRestart), Safe(pr)), restartCount);
            break;

          // The listening URL is normalized: a trailing slash is trimmed, or a localhost URL is
          // built from the port. The result completes the base URL source that the frontend loop
          // waits on.
          case ApplicationStartedEvent started:
            _backendUrl = NormalizeBackendBaseUrl(started.ListeningUrl, _backendPort);
            SetBackendRunning(_backendUrl, restartCount);
            TrySetBackendBaseUrl(_backendUrl, _backendPort);
            ClearProblemsFor(ProblemTarget.Backend);
            break;

          case RunningLogEvent log:
            AppendBackendLog(log.Message);
            SetBackendNote(log.Message);
            break;

          case ApplicationTerminatedEvent term:
            if (!portAnnounced) TrySetPort(0);

            // Termination caused by cancellation is a normal stop, not a problem. Any other exit
            // records the reason, or the exit code, as a runtime problem.
            if (ct.IsCancellationRequested)
            {
              SetBackendStopped(loc.T(LocalStringKey.AppRun_TerminatedByCancellation));
            }
            else
            {
              var reason = term.Reason ?? string.Format(loc.T(LocalStringKey.AppRun_ExitedWithCode), term.ExitCode);
              SetBackendStopped(reason);
              AddRuntimeProblem(ProblemTarget.Backend, reason);
            }
            return;
        }
      }
    }
    catch (OperationCanceledException)
    {
      if (!portAnnounced) TrySetPort(0);
      SetBackendStopped(loc.T(LocalStringKey.AppRun_Cancelled));
    }
    catch (Exception ex)
    {
      if (!portAnnounced) TrySetPort(0);
      AddRuntimeProblem(ProblemTarget.Backend, string.Format(loc.T(LocalStringKey.AppRun_BackendLoopCrashed), ex.Message));
    }
  }

  /// <summary>
  /// FinalizeCompletedRunAsync reads this flag once both loops have finished.
  /// </summary>
  private void MarkStartupFailureForShutdown()
  {
    lock (_lock)
    {
      _stopAfterStartupFailure = true;
    }
  }

  /// <summary>
  /// Runs once both loops end. If the run was replaced or stopped in the meantime, it does nothing.
  /// Without the startup-failure flag, faulted loops only become runtime problems and the run stays
  /// on. With the flag, the run is torn down to off with _hasTerminalStartupFailure set, so the
  /// aggregate shows Error.
  /// </summary>
  private async Task FinalizeCompletedRunAsync(Task backendTask, Task frontendTask, CancellationTokenSource runCts)
  {
    try { await Task.WhenAll(backendTask, frontendTask).ConfigureAwait(false); }
    catch { /* Faults are inspected below. */ }

    lock (_lock)
    {
      if (!ReferenceEquals(_masterCts, runCts)) return;
      if (!_stopAfterStartupFailure)
      {
        if (backendTask.IsFaulted) AddRuntimeProblem(ProblemTarget.Backend, backendTask.Exception!.GetBaseException().Message);
        if (frontendTask.IsFaulted) AddRuntimeProblem(ProblemTarget.Frontend, frontendTask.Exception!.GetBaseException().Message);
        return;
      }

      _isOn = false;
      _stopAfterStartupFailure = false;
      _hasTerminalStartupFailure = true;
      _masterCts = null;
      _backendTask = null;
      _frontendTask = null;
      _backendPortTcs = null;
      _backendBaseUrlTcs = null;
      foreach (var process in _trackedProcesses) process.Dispose();
      _trackedProcesses.Clear();
      _projectRunLock?.Dispose();
      _projectRunLock = null;
      _activeRunMarker = null;
      EnqueueSnapshot();
    }
  }

  /// <summary>
  /// The lock file sits in the temp directory under a fixed subfolder and is named after the
  /// marker. FileShare.None makes any second open fail with IOException while this stream is open,
  /// and OpenOrCreate reuses a file left behind.
  /// </summary>
  private static FileStream AcquireProjectRunLock(string runMarker)
  {
    var root = Path.Combine(Path.GetTempPath(), "ZensaVex", "AppRunLocks");
    Directory.CreateDirectory(root);
    var path = Path.Combine(root, runMarker + ".lock");
    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.None);
  }

  /// <summary>
  /// Registers an observer and cancels any pending disconnect stop for the run. It then yields an
  /// aggregate each second until the run id changes or the run is off and not stopping. For
  /// example, once a stop finishes, the snapshot with IsOn false and Overall Unset is yielded and
  /// the stream ends.
  /// </summary>
  private async IAsyncEnumerable<AppRunStatusDto> StreamRunAsync(string? runId, [EnumeratorCancellation] CancellationToken cancellationToken)
  {
    if (runId is null)
    {
      yield break;
    }

    lock (_lock)
    {
      _runObservers[runId] = _runObservers.GetValueOrDefault(runId) + 1;
      if (_disconnectStops.Remove(runId, out var commandStop)) commandStop.Cancel();
    }
    try
    {
      while (!cancellationToken.IsCancellationRequested)
      {
        AppRunStatusDto? snapshot;
        lock (_lock)
        {
          if (_runId != runId)
          {
            yield break;
          }
          snapshot = ToAggregateDto();
        }
        yield return snapshot;
        if (!snapshot.IsOn && snapshot.Overall != AppOverallState.Stopping) yield break;
        await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
      }
    }
    finally
    {
      // This runs whenever the consumer stops enumerating, too. When the last observer of a run
      // that is still on leaves, the grace-period stop starts.
      lock (_lock)
      {
        if (--_runObservers[runId] == 0)
        {
          _runObservers.Remove(runId);
          if (_runId == runId && _isOn)
          {
            var timeout = new CancellationTokenSource();
            _disconnectStops[runId] = timeout;
            _ = StopDisconnectedRunAsync(runId, timeout); // Detached UI refresh/reconnect can reattach in time.
          }
        }
      }
    }
  }

  /// <summary>
  /// Stops the run after 20 seconds unless an observer comes back. It checks again under the lock,
  /// because an observer may return between the delay ending and the lock being taken. Its entry is
  /// removed only if no newer timer has replaced it.
  /// </summary>
  private async Task StopDisconnectedRunAsync(string runId, CancellationTokenSource timeout)
  {
    try
    {
      await Task.Delay(TimeSpan.FromSeconds(20), timeout.Token);
      Task stopTask;
      lock (_lock)
      {
        if (timeout.IsCancellationRequested || _runId != runId || _runObservers.ContainsKey(runId)) return;
        stopTask = TurnOffAsync(new StopAppRunRequestDto { RunId = runId });
      }
      await stopTask;
    }
    catch (OperationCanceledException) when (timeout.IsCancellationRequested)
    {
      // Observer reattached before the grace period expired.
    }
    catch (Exception ex)
    {
      Serilog.Log.Error(ex, "Unable to stop disconnected preview {RunId}", runId);
    }
    finally
    {
      lock (_lock)
      {
        if (_disconnectStops.TryGetValue(runId, out var current) && ReferenceEquals(current, timeout)) _disconnectStops.Remove(runId);
      }
      timeout.Dispose();
    }
  }

  /// <summary>
  /// Waits for the backend port (skipped in design preview), then up to 45 seconds for the base
  /// URL, then runs the dev server and maps its events. A port of 0 means the backend ended before
  /// choosing one, so the frontend is not launched.
  /// </summary>
  private async Task FrontendLoopAsync(string? projectRoot, Dictionary<string, string>? extraViteEnv, CancellationToken ct, bool isDesignPreview)
  {
    var loc = await _localizerFactory.CreateAsync();
    string? backendBaseUrl = null;
    var backendReady = false;

    if (!isDesignPreview)
    {
      int port;
      try
      {
        SetFrontendNote(loc.T(LocalStringKey.AppRun_WaitingForBackendPort));
        port = await _backendPortTcs!.Task.WaitAsync(ct);
      }
      catch (OperationCanceledException)
      {
        SetFrontendStopped(loc.T(LocalStringKey.AppRun_CancelledWhileWaitingForBackendPort));
        return;
      }

      if (port <= 0)
      {
        SetFrontendStopped(loc.T(LocalStringKey.AppRun_BackendPortUnavailableSkippingFrontend));
        return;
      }

      SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendPortReceivedWaitingForReady), port));
      try
      {
        backendBaseUrl = await WaitForBackendBaseUrlAsync(port, ct);
      }
      catch (OperationCanceledException)
      {
        SetFrontendStopped(loc.T(LocalStringKey.AppRun_CancelledWhileWaitingForBackendReadiness));
        return;
      }

      // Readiness means the backend reported its listening URL. After a timeout the frontend still
      // launches, using a URL derived from the port.
      lock (_lock)
      {
        backendReady = !string.IsNullOrWhiteSpace(_backendUrl);
      }
    }

    if (backendReady)
    {
      SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendReadyLaunchingFrontend), backendBaseUrl));
    }
    else if (!isDesignPreview)
    {
      SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_BackendStillStartingLaunchingFrontendFallback), backendBaseUrl));
    }

    int restartCount = 0;
    SetFrontendStarting(string.Format(loc.T(LocalStringKey.AppRun_StartingDevServer), backendBaseUrl), restartCount);
    bool sawStarted = false;

    try
    {
      // A copy of the environment map is passed to the accessor, and an empty map becomes null.
      Dictionary<string, string>? viteEnv = null;
      if (extraViteEnv is { Count: > 0 })
      {
        viteEnv = new Dictionary<string, string>(extraViteEnv);
      }

      await foreach (var ev in NodeProcessAccessor.RunFrontendAsync(projectRoot!, backendBaseUrl, ct, loc, viteEnv).WithCancellation(ct))
      {
        switch (ev)
        {
          case FrontendToolsNotInstalledEvent tools:
            AddSetupProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_NodeToolsNotInstalled), tools.Details));
            return;

          case FrontendDependenciesInstallingEvent:
            SetFrontendNote(loc.T(LocalStringKey.AppRun_InstallingFrontendDependencies));
            break;

          case FrontendDependenciesInstallFailedEvent installFailed:
            AddSetupProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_NpmInstallFailedTail), installFailed.ErrorText), SetupCodeNpmInstall);
            return;

          case FrontendProcessStartedEvent fpid:
            lock (_lock)
            {
              _frontendProcessId = fpid.ProcessId;
              TrackProcess(fpid.ProcessId);
            }
            break;

          case FrontendBuildErrorEvent buildErr:
            AddFrontendBuildProblem(buildErr);
            break;

          case FrontendBuildErrorBatchEvent batch:
            ReplaceFrontendBuildProblems(batch.Errors);
            break;

          case FrontendTypeScriptDiagnosticsEvent diagnostics:
            _hasReceivedTypeScriptDiagnosticsSnapshot = true;
            ReplaceFrontendTypeScriptProblems(diagnostics.Diagnostics);
            break;

          // For Electron desktop projects, one Electron process is started against the dev server
          // URL, at most once per run. Its pid and job object are held for shutdown.
          case FrontendStartedEvent started:
            sawStarted = true;
            if (_isDesktopElectronProject && !string.IsNullOrWhiteSpace(started.Url))
            {
              try
              {
                lock (_lock)
                {
                  if (_electronProcessId is null)
                  {
                    var electronRoot = Path.Combine(projectRoot!, "react-app");
                    var (electronProcess, electronJob) = NodeProcessAccessor.StartElectronAsync(electronRoot, started.Url, loc, ct);
                    _electronProcessId = electronProcess.Id;
                    TrackProcess(electronProcess.Id);
                    _electronJob = electronJob;
                  }
                }
              }
              catch (Exception ex)
              {
                AddRuntimeProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_FrontendLoopCrashed), "Electron failed to start: " + ex.Message));
              }
            }

            // Desktop projects report no frontend URL. The frontend counts as running only when no
            // frontend build errors exist and either this is a design preview or a TypeScript
            // diagnostics batch has arrived.
            lock (_lock)
            {
              _frontendUrl = _isDesktopElectronProject ? null : started.Url;
              var hasBuildErrors = _problems.Any(p => p.Target == ProblemTarget.Frontend && p.Kind == ProblemKind.BuildError);
              if (hasBuildErrors)
              {
                RecomputeNextStep();
                EnqueueSnapshot();
              }
              else if (isDesignPreview || _hasReceivedTypeScriptDiagnosticsSnapshot)
              {
                SetFrontendRunning(_frontendUrl, restartCount);
              }
              else
              {
                SetFrontendStarting(string.Format(loc.T(LocalStringKey.AppRun_StartingDevServer), backendBaseUrl), restartCount);
              }
            }
            break;

          case FrontendHotReloadingEvent hotReload:
            SetFrontendNote(string.Format(loc.T(LocalStringKey.AppRun_HotReload), hotReload.Message));
            break;

          case FrontendRunningLogEvent log:
            AppendFrontendLog(log.Message);
            SetFrontendNote(log.Message);
            break;

          // Termination before the started event is an error state. After it, cancellation is a
          // normal stop, and any other exit is stopped with a runtime problem.
          case FrontendTerminatedEvent term:
            if (!sawStarted)
            {
              var startupReason = term.Reason ?? string.Format(loc.T(LocalStringKey.AppRun_ExitedWithCode), term.ExitCode);
              AddRuntimeProblem(ProblemTarget.Frontend, startupReason);
              SetFrontendError(startupReason);
              return;
            }

            if (ct.IsCancellationRequested)
            {
              SetFrontendStopped(loc.T(LocalStringKey.AppRun_TerminatedByCancellation));
              return;
            }

            var reason = term.Reason ?? string.Format(loc.T(LocalStringKey.AppRun_ExitedWithCode), term.ExitCode);
            SetFrontendStopped(reason);
            AddRuntimeProblem(ProblemTarget.Frontend, reason);
            return;

          case FrontendBuildClearedEvent buildCleared:
            HandleFrontendBuildCleared(buildCleared.Message, restartCount);
            break;
        }

        // Paces event handling at 40 ms per event; cancellation here is handled by the
        // OperationCanceledException handler below.
        await Task.Delay(40, ct);
      }

      // The event stream ended without a start event and without a termination event.
      if (!sawStarted)
      {
        AddRuntimeProblem(ProblemTarget.Frontend, loc.T(LocalStringKey.AppRun_FrontendEndedWithoutStarting));
      }
    }
    catch (OperationCanceledException)
    {
      SetFrontendStopped(loc.T(LocalStringKey.AppRun_Cancelled));
    }
    catch (Exception ex)
    {
      AddRuntimeProblem(ProblemTarget.Frontend, string.Format(loc.T(LocalStringKey.AppRun_FrontendLoopCrashed), ex.Message));
    }
  }

  private void SetBackendStarting(string msg, int restarts)
  {
    lock (_lock)
    {
      // Port and URL are copied in so the subsystem record keeps step with the fields the backend
      // loop sets.
      _be = _be with { State = SubsystemState.Starting, LastEvent = msg, RestartCount = restarts, Port = _backendPort, Url = _backendUrl };
      EnqueueSnapshot();
    }
  }

  private void SetBackendRunning(string? url, int restarts)
  {
    var loc = CreateLocalizer();
    lock (_lock)
    {
      // Running clears LastError, so an earlier error message does not survive a recovered build
      // or restart.
      _be = _be with { State = SubsystemState.Running, Url = url, LastEvent = loc.T(LocalStringKey.AppRun_StatusRunning), RestartCount = restarts, Port = _backendPort, LastError = null };
      EnqueueSnapshot();
    }
  }

  private void SetBackendStopped(string msg)
  {
    lock (_lock)
    {
      _be = _be with { State = SubsystemState.Stopped, LastEvent = msg };
      EnqueueSnapshot();
    }
  }

  private void SetBackendError(string error)
  {
    var loc = CreateLocalizer();
    lock (_lock)
    {
      // The error text goes into LastError, while LastEvent gets a generic localized error label.
      _be = _be with { State = SubsystemState.Error, LastError = error, LastEvent = loc.T(LocalStringKey.AppRun_StatusError) };
      EnqueueSnapshot();
    }
  }

  private void SetBackendNote(string? note)
  {
    lock (_lock)
    {
      _be = _be with { LastEvent = note, Port = _backendPort, Url = _backendUrl };
      EnqueueSnapshot();
    }
  }

  private void SetFrontendStarting(string msg, int restarts)
  {
    lock (_lock)
    {
      _fe = _fe with { State = SubsystemState.Starting, LastEvent = msg, RestartCount = restarts };
      EnqueueSnapshot();
    }
  }

  private void SetFrontendRunning(string? url, int restarts)
  {
    var loc = CreateLocalizer();
    lock (_lock)
    {
      _fe = _fe with { State = SubsystemState.Running, Url = url, LastEvent = loc.T(LocalStringKey.AppRun_StatusRunning), RestartCount = restarts, LastError = null };
      EnqueueSnapshot();
    }
  }

  private void SetFrontendStopped(string msg)
  {
    lock (_lock)
    {
      _fe = _fe with { State = SubsystemState.Stopped, LastEvent = msg };
      EnqueueSnapshot();
    }
  }

  private void SetFrontendError(string error)
  {
    var loc = CreateLocalizer();
    lock (_lock)
    {
      _fe = _fe with { State = SubsystemState.Error, LastError = error, LastEvent = loc.T(LocalStringKey.AppRun_StatusError) };
      EnqueueSnapshot();
    }
  }

  private void SetFrontendNote(string? note)
  {
    lock (_lock)
    {
      _fe = _fe with { LastEvent = note };
      EnqueueSnapshot();
    }
  }

  /// <summary>
  /// Bumps the revision under the lock. Snapshots are built later by ToAggregateDto from the
  /// current fields.
  /// </summary>
  private void EnqueueSnapshot(string? note = null)
  {
    lock (_lock)
    {
      _revision++;
    }
  }

  /// <summary>
  /// Opens a Process and reads Handle to hold it. If the process already exited, GetProcessById
  /// throws ArgumentException and the pid is skipped. A Handle failure disposes the object and
  /// rethrows to the caller.
  /// </summary>
  private void TrackProcess(int pid)
  {
    lock (_lock)
    {
      try
      {
        var process = Process.GetProcessById(pid);
        try
        {
          _ = process.Handle;
        }
        catch
        {
          process.Dispose();
          throw;
        }
        _trackedProcesses.Add(process);
      }
      catch (ArgumentException)
      {
        // The process has already exited.
      }
    }
  }

  /// <summary>
  /// Removes build, runtime, backend runtime and setup problems for one target, then recomputes the
  /// next step.
  /// </summary>
  private void ClearProblemsFor(ProblemTarget target)
  {
    lock (_lock)
    {
      _problems.RemoveAll(p => p.Target == target &&
        (p.Kind == ProblemKind.BuildError || p.Kind == ProblemKind.RuntimeError || p.Kind == ProblemKind.BackendRuntimeError || p.Kind == ProblemKind.SetupRequired));
      RecomputeNextStep();
    }
  }

  private void AddProblem(ProblemDto p)
  {
    lock (_lock)
    {
      // The duplicate check ignores Column, so two diagnostics that differ only in column are
      // stored once.
      var exists = _problems.Any(x => x.Kind == p.Kind && x.Target == p.Target && x.Message == p.Message && x.File == p.File && x.Line == p.Line && x.Code == p.Code);
      if (!exists)
      {
        _problems.Add(p);
      }
      RecomputeNextStep();
    }
  }

  private void AddBackendBuildProblem(BuildErrorEvent e)
  {
    var text = FormatDiag(e.FilePath, e.LineNumber, e.ColumnNumber, e.ErrorCode, e.Message);
    SetBackendError(text);
    AppendBackendLog("error" + (string.IsNullOrWhiteSpace(e.ErrorCode) ? "" : " " + e.ErrorCode) + ": " + text);
    AddProblem(new ProblemDto { Kind = ProblemKind.BuildError, Target = ProblemTarget.Backend, Message = e.Message, File = e.FilePath, Line = e.LineNumber, Column = e.ColumnNumber, Code = e.ErrorCode });
  }

  private void AddFrontendBuildProblem(FrontendBuildErrorEvent e)
  {
    SetFrontendError(FormatDiag(e.FilePath, e.LineNumber, e.ColumnNumber, e.ErrorCode, e.Message));
    AddProblem(new ProblemDto { Kind = ProblemKind.BuildError, Target = ProblemTarget.Frontend, Message = e.Message, File = e.FilePath, Line = e.LineNumber, Column = e.ColumnNumber, Code = e.ErrorCode });
  }

  /// <summary>
  /// TypeScript diagnostics arrive as full snapshots. Problems from the previous snapshot are
  /// removed by exact match and replaced, and the first diagnostic becomes the frontend error text.
  /// An empty snapshot returns the frontend to Running unless other build errors remain.
  /// </summary>
  private void ReplaceFrontendTypeScriptProblems(IReadOnlyList<TypeScriptDiagnostic> diagnostics)
  {
    lock (_lock)
    {
      if (_lastFrontendTypeScriptProblems.Count > 0)
      {
        foreach (var old in _lastFrontendTypeScriptProblems)
        {
          _problems.RemoveAll(p => ProblemsMatch(p, old));
        }
        _lastFrontendTypeScriptProblems.Clear();
      }

      if (diagnostics.Count == 0)
      {
        var hasBuildErrors = _problems.Any(p => p.Target == ProblemTarget.Frontend && p.Kind == ProblemKind.BuildError);
        if (!hasBuildErrors)
        {
          SetFrontendRunning(_frontendUrl, _fe.RestartCount);
        }
        RecomputeNextStep();
        EnqueueSnapshot();
        return;
      }

      var first = diagnostics[0];
      SetFrontendError(FormatDiag(first.FilePath, first.LineNumber, first.ColumnNumber, first.Code, first.Message));
      foreach (var diagnostic in diagnostics)
      {
        var problem = new ProblemDto { Kind = ProblemKind.BuildError, Target = ProblemTarget.Frontend, Message = diagnostic.Message, File = diagnostic.FilePath, Line = diagnostic.LineNumber, Column = diagnostic.ColumnNumber, Code = diagnostic.Code };
        AddProblem(problem);
        _lastFrontendTypeScriptProblems.Add(problem);
      }
      EnqueueSnapshot();
    }
  }

  /// <summary>
  /// Non-TypeScript build errors also arrive as a batch that replaces earlier ones, while
  /// TypeScript-sourced problems stay.
  /// </summary>
  private void ReplaceFrontendBuildProblems(IReadOnlyList<FrontendBuildErrorEvent> errors)
  {
    lock (_lock)
    {
      RemoveNonTypeScriptFrontendBuildProblems();
      if (errors.Count == 0)
      {
        RecomputeNextStep();
        EnqueueSnapshot();
        return;
      }

      var first = errors[0];
      SetFrontendError(FormatDiag(first.FilePath, first.LineNumber, first.ColumnNumber, first.ErrorCode, first.Message));
      foreach (var e in errors)
      {
        AddProblem(new ProblemDto { Kind = ProblemKind.BuildError, Target = ProblemTarget.Frontend, Message = e.Message, File = e.FilePath, Line = e.LineNumber, Column = e.ColumnNumber, Code = e.ErrorCode });
      }
      EnqueueSnapshot();
    }
  }

  /// <summary>
  /// Removes only non-TypeScript build errors. If TypeScript errors remain, the frontend stays in
  /// its error state and only the revision moves.
  /// </summary>
  private void HandleFrontendBuildCleared(string? message, int restartCount)
  {
    lock (_lock)
    {
      RemoveNonTypeScriptFrontendBuildProblems();
      var hasBuildErrors = _problems.Any(p => p.Target == ProblemTarget.Frontend && p.Kind == ProblemKind.BuildError);
      RecomputeNextStep();
      if (!hasBuildErrors)
      {
        SetFrontendRunning(_frontendUrl, restartCount);
        SetFrontendNote(message);
        return;
      }
      EnqueueSnapshot();
    }
  }

  private void RemoveNonTypeScriptFrontendBuildProblems()
  {
    lock (_lock)
    {
      _problems.RemoveAll(p => p.Target == ProblemTarget.Frontend && p.Kind == ProblemKind.BuildError &&
        !_lastFrontendTypeScriptProblems.Any(ts => ProblemsMatch(p, ts)));
    }
  }

  /// <summary>
  /// Exact equality, Column included, used to pair problems with the recorded TypeScript
  /// diagnostics.
  /// </summary>
  private static bool ProblemsMatch(ProblemDto left, ProblemDto right) =>
    left.Target == right.Target &&
    left.Kind == right.Kind &&
    left.Message == right.Message &&
    left.File == right.File &&
    left.Line == right.Line &&
    left.Column == right.Column &&
    left.Code == right.Code;

  private void AddSetupProblem(ProblemTarget target, string msg, string? code = null)
  {
    if (target == ProblemTarget.Backend)
    {
      SetBackendError(msg);
    }
    else
    {
      SetFrontendError(msg);
    }
    AddProblem(new ProblemDto { Kind = ProblemKind.SetupRequired, Target = target, Message = msg, Code = code });
  }

  private void AddRuntimeProblem(ProblemTarget target, string msg)
  {
    if (target == ProblemTarget.Backend)
    {
      SetBackendError(msg);
    }
    else
    {
      SetFrontendError(msg);
    }
    AddProblem(new ProblemDto { Kind = ProblemKind.RuntimeError, Target = target, Message = msg });
  }

  /// <summary>
  /// Priority order: the dev-cert setup action, then npm install, then any build error, then
  /// runtime errors. Only the first SetupRequired problem is examined. One with another code falls
  /// through to the build and runtime checks, and with none of those there is no next step.
  /// </summary>
  private void RecomputeNextStep()
  {
    lock (_lock)
    {
      var loc = CreateLocalizer();
      _nextStep = null;

      var setup = _problems.FirstOrDefault(p => p.Kind == ProblemKind.SetupRequired);
      if (setup is not null)
      {
        if (string.Equals(setup.Code, SetupCodeDevCert, StringComparison.OrdinalIgnoreCase))
        {
          _nextStep = new NextStepDto
          {
            Label = loc.T(LocalStringKey.AppRun_NextStepTrustDevCertLabel),
            Description = loc.T(LocalStringKey.AppRun_NextStepTrustDevCertDescription),
            Action = "trust-cert"
          };
          return;
        }

        if (string.Equals(setup.Code, SetupCodeNpmInstall, StringComparison.OrdinalIgnoreCase))
        {
          _nextStep = new NextStepDto
          {
            Label = loc.T(LocalStringKey.AppRun_NextStepInstallDependenciesLabel),
            Description = loc.T(LocalStringKey.AppRun_NextStepInstallDependenciesDescription),
            Action = "run-command",
            Args = new Dictionary<string, string> { ["cmd"] = "npm install" }
          };
          return;
        }
      }

      if (_problems.Any(p => p.Kind == ProblemKind.BuildError))
      {
        _nextStep = new NextStepDto
        {
          Label = loc.T(LocalStringKey.AppRun_NextStepViewResolveErrorsLabel),
          Description = loc.T(LocalStringKey.AppRun_NextStepViewCurrentErrorsDescription),
          Action = "open-errors",
          Args = new Dictionary<string, string>()
        };
        return;
      }

      if (_problems.Any(p => p.Kind == ProblemKind.RuntimeError || p.Kind == ProblemKind.BackendRuntimeError))
      {
        _nextStep = new NextStepDto
        {
          Label = loc.T(LocalStringKey.AppRun_NextStepRetryLabel),
          Description = loc.T(LocalStringKey.AppRun_NextStepRetryDescription),
          Action = "retry"
        };
      }
    }
  }

  /// <summary>
  /// Every caller here holds _lock. Overall is Stopping during a stop or a pending startup-failure
  /// teardown, Error after a terminal startup failure, and otherwise comes from ComputeOverall.
  /// Each call increments the revision.
  /// </summary>
  private AppRunStatusDto ToAggregateDto(string? note = null)
  {
    var loc = CreateLocalizer();

    AppOverallState overall;
    if (_isStopping || (_isOn && _stopAfterStartupFailure))
    {
      overall = AppOverallState.Stopping;
    }
    else if (!_isOn && _hasTerminalStartupFailure)
    {
      overall = AppOverallState.Error;
    }
    else
    {
      overall = ComputeOverall(_isOn, _be, _fe, _problems, _isDesignPreview);
    }

    // Checklist lines: backend running with a port, frontend running with a URL, and build errors
    // on either side.
    var checklist = new List<string>();
    if (_be.State == SubsystemState.Running && _be.Port > 0)
    {
      checklist.Add(string.Format(loc.T(LocalStringKey.AppRun_ChecklistBackendRunning), _be.Port));
    }

    if (_fe.State == SubsystemState.Running && !string.IsNullOrWhiteSpace(_frontendUrl))
    {
      checklist.Add(string.Format(loc.T(LocalStringKey.AppRun_ChecklistFrontendRunning), _frontendUrl));
    }

    if (_problems.Any(p => p.Kind == ProblemKind.BuildError && p.Target == ProblemTarget.Frontend))
    {
      checklist.Add(loc.T(LocalStringKey.AppRun_ChecklistBuildErrorsFrontend));
    }

    if (_problems.Any(p => p.Kind == ProblemKind.BuildError && p.Target == ProblemTarget.Backend))
    {
      checklist.Add(loc.T(LocalStringKey.AppRun_ChecklistBuildErrorsBackend));
    }

    return new AppRunStatusDto
    {
      Overall = overall,
      ProjectId = _activeProjectId,
      RunId = _runId,
      Revision = ++_revision,
      IsOn = _isOn,
      TimestampUtc = DateTime.UtcNow,
      BackendUrl = _backendUrl,
      FrontendUrl = _frontendUrl,
      BackendPort = _be.Port ?? 0,
      Backend = new SubsystemSummaryDto { State = _be.State, RestartCount = _be.RestartCount, LastEvent = note ?? _be.LastEvent },
      Frontend = new SubsystemSummaryDto { State = _fe.State, RestartCount = _fe.RestartCount, LastEvent = note ?? _fe.LastEvent },
      Problems = _problems.ToList(),
      BackendLogTail = WithRunNotes(_backendLogTail),
      FrontendLogTail = WithRunNotes(_frontendLogTail),
      Checklist = checklist,
      NextStep = _nextStep
    };
  }

  /// <summary>
  /// Returns a copy of the tail, with the missing-secrets warning appended when the run started
  /// without secrets.
  /// </summary>
  private List<string> WithRunNotes(List<string> tail)
  {
    var lines = tail.ToList();
    if (_startedWithoutSecrets)
    {
      lines.Add(StartedWithoutSecretsLogLine);
    }
    return lines;
  }

  /// <summary>
  /// Off: Stopping if either side is still Starting or Running, otherwise Unset. On: any problem
  /// gives Error, design preview follows the frontend, both running gives Running, exactly one
  /// running gives Degraded, and anything else is Starting. Example: backend Running, frontend
  /// Starting, no problems gives Degraded.
  /// </summary>
  private static AppOverallState ComputeOverall(bool isOn, SubsystemStatus be, SubsystemStatus fe, List<ProblemDto> problems, bool isDesignPreview)
  {
    if (!isOn)
    {
      var stillActive =
        be.State is SubsystemState.Starting or SubsystemState.Running ||
        fe.State is SubsystemState.Starting or SubsystemState.Running;
      return stillActive ? AppOverallState.Stopping : AppOverallState.Unset;
    }

    if (problems.Count > 0)
    {
      return AppOverallState.Error;
    }

    var backendRunning = be.State == SubsystemState.Running;
    var frontendRunning = fe.State == SubsystemState.Running;

    if (isDesignPreview)
    {
      return frontendRunning ? AppOverallState.Running : AppOverallState.Starting;
    }

    if (backendRunning && frontendRunning)
    {
      return AppOverallState.Running;
    }

    if (backendRunning ^ frontendRunning)
    {
      return AppOverallState.Degraded;
    }

    return AppOverallState.Starting;
  }

  /// <summary>
  /// Design preview means a versions-flow project started without a task while its active version
  /// is in an intake phase.
  /// </summary>
  private static bool IsDesignPreview(ProjectFullDto project, Guid? taskId) =>
    project.UseVersionFlow == true &&
    taskId is null &&
    project.ActiveVersion?.CurrentPhase is VersionCurrentPhase.IntakeActive or VersionCurrentPhase.WaitingForIntakeCompleteness;

  /// <summary>
  /// A null result becomes a UserFacingException. Failures turn into a null return only for
  /// projects without versions-flow, and only when the caller has not cancelled; versions-flow
  /// projects see the exception. A missing TaskId is sent as Guid.Empty.
  /// </summary>
  private async Task<TaskSecretsForLocalRunDto?> GetLocalRunSecretsAsync(
    ProjectFullDto project,
    StartAppRunRequestDto request,
    TimeSpan timeout,
    CancellationToken cancellationToken)
  {
    try
    {
      var secrets = await _cloudServiceAccessor.InvokeCloudMethodAsync<TaskSecretsForLocalRunDto>(
        "ProjectManager", nameof(IProjectManager.GetSecretsForLocalRunAsync),
        new GetTaskSecretsForLocalRunRequestDto
        {
          ProjectId = request.ProjectId!.Value,
          TaskId = request.TaskId ?? Guid.Empty,
        }, false, true).WaitAsync(timeout, cancellationToken);

      return secrets ?? throw new UserFacingException("Unable to load the app configuration. Please try starting the app again.");
    }
    catch (Exception ex) when (!project.UseVersionFlow.GetValueOrDefault() && !cancellationToken.IsCancellationRequested)
    {
      Serilog.Log.Warning(ex, "Starting project {ProjectId} (task {TaskId}) without its secret configuration because the lookup failed", request.ProjectId, request.TaskId);
      return null;
    }
  }

  private string ResolveBackendBaseUrl(int port)
  {
    string? current;
    lock (_lock)
    {
      current = _backendUrl;
    }

    return NormalizeBackendBaseUrl(current, port);
  }

  private void AppendBackendLog(string message)
  {
    lock (_lock)
    {
      PushLogLine(_backendLogTail, message);
    }
  }

  private void AppendFrontendLog(string message)
  {
    lock (_lock)
    {
      PushLogLine(_frontendLogTail, message);
    }
  }

  /// <summary>
  /// Blank lines are dropped. Beyond 200 lines the oldest go: with 201 entries, one line is removed
  /// from the front.
  /// </summary>
  private static void PushLogLine(List<string> buffer, string message)
  {
    if (string.IsNullOrWhiteSpace(message))
    {
      return;
    }

    buffer.Add(message);
    if (buffer.Count > LogTailLimit)
    {
      var remove = buffer.Count - LogTailLimit;
      buffer.RemoveRange(0, remove);
    }
  }

  /// <summary>
  /// If the run was reset and there is no completion source, the URL is derived. A completed source
  /// is used directly. Otherwise it waits up to 45 seconds, and the timer is linked to the caller's
  /// token and cancelled once the URL arrives.
  /// </summary>
  private async Task<string?> WaitForBackendBaseUrlAsync(int port, CancellationToken ct)
  {
    Task<string?>? baseTask;
    lock (_lock)
    {
      baseTask = _backendBaseUrlTcs?.Task;
    }

    if (baseTask is null)
    {
      return ResolveBackendBaseUrl(port);
    }

    if (baseTask.IsCompleted)
    {
      var done = await baseTask.ConfigureAwait(false);
      return done ?? ResolveBackendBaseUrl(port);
    }

    using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    var delayTask = Task.Delay(TimeSpan.FromSeconds(45), timeoutCts.Token);
    var completed = await Task.WhenAny(baseTask, delayTask).ConfigureAwait(false);

    if (ReferenceEquals(completed, baseTask))
    {
      timeoutCts.Cancel();
      var url = await baseTask.ConfigureAwait(false);
      return url ?? ResolveBackendBaseUrl(port);
    }

    // After the timeout, the caller's cancellation throws; otherwise the URL is derived from the
    // port.
    ct.ThrowIfCancellationRequested();
    return ResolveBackendBaseUrl(port);
  }

  // -----------------------------------------------------------------------
  // Helpers
  // -----------------------------------------------------------------------

  private void TrySetPort(int value)
  {
    // A stop may null the field at any time, and the try absorbs a SetResult that loses the race
    // to complete.
    if (_backendPortTcs is null) return;

    if (!_backendPortTcs.Task.IsCompleted)
    {
      try { _backendPortTcs.SetResult(value); } catch { }
    }
  }

  private void TrySetBackendBaseUrl(string? url, int port)
  {
    var tcs = _backendBaseUrlTcs;
    if (tcs is null || tcs.Task.IsCompleted)
    {
      return;
    }

    var normalized = NormalizeBackendBaseUrl(url, port);
    try
    {
      tcs.SetResult(normalized);
    }
    catch
    {
    }
  }

  private static string NormalizeBackendBaseUrl(string? url, int port)
  {
    var trimmed = string.IsNullOrWhiteSpace(url) ? string.Empty : url!.TrimEnd('/');
    if (!string.IsNullOrEmpty(trimmed))
    {
      return trimmed;
    }

    var fallbackPort = port > 0 ? port : 0;
    return $"https://localhost:{fallbackPort}";
  }

  /// <summary>
  /// Returns the first non-blank string property found, checking the names in this order, and
  /// otherwise ToString or the type name.
  /// </summary>
  private static string Safe(object ev)
  {
    var t = ev.GetType();

    foreach (var name in new[] { "Details", "Message", "ErrorText", "Reason", "Text", "Description" })
    {
      var p = t.GetProperty(name);

      if (p != null && p.PropertyType == typeof(string))
      {
        var v = (string?)p.GetValue(ev);

        if (!string.IsNullOrWhiteSpace(v))
        {
          return v!;
        }
      }
    }

    return ev.ToString() ?? t.Name;
  }

  private static string FormatDiag(string? file, int? line, int? col, string? code, string message)
  {
    var where = (file ?? "").Trim();

    if (!string.IsNullOrEmpty(where) && line is > 0)
    {
      where += $"({line}";

      if (col is > 0)
      {
        where += $",{col}";
      }

      where += ")";
    }

    var codePart = string.IsNullOrWhiteSpace(code) ? "" : " " + code;

    return $"{where}{(string.IsNullOrWhiteSpace(where) ? "" : ": ")}{message}{codePart}";
  }

  private static bool DeepEqual(AppRunStatusDto a, AppRunStatusDto b)
  {
    if (ReferenceEquals(a, b))
      return true;
    if (a is null || b is null)
      return false;

    var problemsEqual = a.Problems.Count == b.Problems.Count &&
      a.Problems.Zip(b.Problems).All(p => p.First.Kind == p.Second.Kind && p.First.Target == p.Second.Target && p.First.Message == p.Second.Message && p.First.File == p.Second.File && p.First.Line == p.Second.Line && p.First.Code == p.Second.Code);
    var checklistEqual = a.Checklist.SequenceEqual(b.Checklist);
    var backendTailEqual = a.BackendLogTail.SequenceEqual(b.BackendLogTail);
    var frontendTailEqual = a.FrontendLogTail.SequenceEqual(b.FrontendLogTail);
    var nextStepEqual = (a.NextStep is null && b.NextStep is null) ||
      (a.NextStep is not null && b.NextStep is not null && a.NextStep.Label == b.NextStep.Label && a.NextStep.Action == b.NextStep.Action);

    return
      a.Overall == b.Overall &&
      a.IsOn == b.IsOn &&
      a.BackendUrl == b.BackendUrl &&
      a.FrontendUrl == b.FrontendUrl &&
      a.BackendPort == b.BackendPort &&
      a.Backend.State == b.Backend.State &&
      a.Frontend.State == b.Frontend.State &&
      a.Backend.RestartCount == b.Backend.RestartCount &&
      a.Frontend.RestartCount == b.Frontend.RestartCount &&
      backendTailEqual &&
      frontendTailEqual &&
      problemsEqual &&
      checklistEqual &&
      nextStepEqual;
  }

  private static bool IsProcessAlive(int pid)
  {
    try
    {
      var proc = Process.GetProcessById(pid);

      return !proc.HasExited;
    }
    catch
    {
      return false;
    }
  }
}
