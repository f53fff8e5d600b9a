using System.Collections.Concurrent;
using System.Security.Cryptography;
using Contracts.Dto;
using Contracts.Dto.Design;
using Contracts.Dto.Versions;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities.I18n;
using App.ServiceInvoker;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;

namespace App.Local.Managers;

/// <summary>
/// Local workspace endpoint for Ideation. Metadata is resolved through the
/// Cloud manager; all plan, design, and command execution lives in
/// IdeationWorkspaceEngine.
/// </summary>
public class LocalIdeationManager : IManagerService
{
    private readonly CloudServiceAccessor _cloud;
    private readonly IdeationWorkspaceEngine _workspaces;
    private readonly LocalizerFactory _localizerFactory;
    private readonly ConcurrentDictionary<string, (Guid ProjectId, Guid SessionId)> _owners = new();

    public LocalIdeationManager(CloudServiceAccessor cloud, IdeationWorkspaceEngine workspaces, LocalizerFactory localizerFactory)
    {
        _cloud = cloud;
        _workspaces = workspaces;
        _localizerFactory = localizerFactory;
    }

    [RequireAuthenticated]
    [SkipInvocationLogging]
    public async Task<IdeationWorkspaceDto> WorkspaceAsync(IdeationWorkspaceRequestDto request)
    {
        var operation = request.Operation.ToLowerInvariant();
        var t = _localizerFactory.Create();

        // A caller that already holds this session's owner token may ask for its
        // status or stop/close/release it without the cloud metadata fetch.
        (Guid ProjectId, Guid SessionId) ownedProjectSession = default;
        // Ownership needs all three to match: a known token, the same project and the same
        // session. A token issued for one session cannot act on another.
        var ownsSession = !string.IsNullOrEmpty(request.OwnerToken)
            && _owners.TryGetValue(request.OwnerToken, out ownedProjectSession)
            && ownedProjectSession.ProjectId == request.ProjectId
            && request.SessionId == ownedProjectSession.SessionId;
        // Only these four operations skip the cloud fetch. Any other operation by an owner still
        // goes through the full metadata and session checks below.
        if (ownsSession && operation is "status" or "stop" or "close" or "release")
        {
            var ownedResult = await _workspaces.Execute(ownedProjectSession.SessionId, "", "", request, t);
            ownedResult.OwnerToken = request.OwnerToken;
            return ownedResult;
        }

        var projectRequest = new ProjectIdDto { ProjectId = request.ProjectId };
        var ideation = await _cloud.InvokeCloudMethodAsync<IdeationDraftDto>("IdeationManager", "OpenAsync", projectRequest);
        var mainSessionId = Guid.Parse(ideation.IdeationThreadId);
        var sessionId = request.SessionId ?? throw new UserFacingException(t.T(LocalStringKey.Ideation_OpenCurrentSession));
        var closing = request.Operation.Equals("Close", StringComparison.OrdinalIgnoreCase)
            || request.Operation.Equals("Stop", StringComparison.OrdinalIgnoreCase);
        // Only the current thread accepts every operation. An archived thread may only be closed
        // or stopped, and any other session id is refused.
        if (sessionId != mainSessionId && (!closing || !ideation.ArchivedIdeationThreadIds.Contains(sessionId.ToString())))
            throw new UserFacingException(t.T(LocalStringKey.Ideation_SessionEndedOpenCurrent));
        await _workspaces.AdoptLegacyWorkspaceAsync(ideation.Id, sessionId, t);
        // Status, release and closing need no project name, baseline or design, so the environment
        // lookup below is skipped.
        if (closing || operation is "status" or "release") return await OwnedResult(request, sessionId, "", "", t);

        // A user-initiated turn may wait for design sync (serialized against any
        // periodic sync and bounded on its own); a background per-chapter refresh
        // (syncFirst: false) deliberately *reads only* — it never queues a second
        // sync behind a generation already running.
        var environment = await _cloud.InvokeCloudMethodAsync<ProjectEnvironmentsViewDto>("ProjectManager", "GetProjectEnvironmentsViewAsync", projectRequest);
        // The loader is null when the engine reports that this operation needs no design, so no
        // sync or snapshot call is made.
        var loadDesign = !IdeationWorkspaceEngine.NeedsDesign(sessionId, request.Operation)
            ? null : new IdeationWorkspaceEngine.DesignLoader(async (syncFirst, token) =>
        {
            if (syncFirst)
            {
                // WaitAsync only stops waiting after 45 seconds; the cloud call itself keeps
                // running.
                try { await _cloud.InvokeCloudMethodAsync<DesignSyncResultDto>("ProjectDesignManager", "SyncDesignAsync", projectRequest).WaitAsync(DesignSyncWait, token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception exception)
                {
                    // Advisory, not fatal: the sync is only a refresh step.
                    Serilog.Log.Warning("Designer design sync did not finish before the preview ({ExceptionType})", exception.GetBaseException().GetType().Name);
                }
            }
            return await _cloud.InvokeCloudMethodAsync<DesignSnapshotDto>("ProjectDesignManager", "GetDesignSnapshotAsync", projectRequest).WaitAsync(DesignReadWait, token);
        });
        return await OwnedResult(request, sessionId, environment.ProjectName, "main", t, loadDesign);
    }

    private async Task<IdeationWorkspaceDto> OwnedResult(IdeationWorkspaceRequestDto request, Guid sessionId, string projectName, string baseline, ILocalizer t, IdeationWorkspaceEngine.DesignLoader? loadDesign = null)
    {
        var result = await _workspaces.Execute(sessionId, projectName, baseline, request, t, loadDesign);
        // Reuse a session's existing owner token rather than minting a fresh one on
        // every call.
        var existingToken = _owners
            .FirstOrDefault(entry => entry.Value.ProjectId == request.ProjectId && entry.Value.SessionId == sessionId).Key;
        if (existingToken is null)
        {
            // 32 random bytes become a 64-character uppercase hex token.
            existingToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _owners[existingToken] = (request.ProjectId, sessionId);
        }
        result.OwnerToken = existingToken;
        return result;
    }

    [RequireAuthenticated]
    public async Task<OperationResultDto> RefreshProjectDesignAsync(ProjectIdDto request)
    {
        // Re-run only while the cloud reports that another sync is still needed,
        // bounded by DesignSyncPasses.
        var result = await _cloud.InvokeCloudMethodAsync<DesignSyncResultDto>("ProjectDesignManager", "SyncDesignAsync", request);
        // The first call happens above, so with 5 passes there are at most 5 calls in all. A
        // failed result stops the loop and is returned as is.
        for (var pass = 1; pass < DesignSyncPasses && result.Success && result.NeedsSync; pass++)
            result = await _cloud.InvokeCloudMethodAsync<DesignSyncResultDto>("ProjectDesignManager", "SyncDesignAsync", request);
        return new OperationResultDto { Success = result.Success, Message = result.Message };
    }

    /// <summary>
    /// This is the total number of SyncDesignAsync calls per refresh, counting the first.
    /// </summary>
    private const int DesignSyncPasses = 5;
    // The UI stops waiting instead of repeatedly consuming this server's few
    // manager threads after a failed sync. Those invocations may still finish
    // and release their own project lock; a cancellation here is not evidence
    // that the build/deploy action already under way was cancelled.
    private static readonly TimeSpan DesignSyncWait = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan DesignReadWait = TimeSpan.FromSeconds(20);
}
