using Contracts.Dto.Design;

namespace Contracts.Dto.Versions;

/// <summary>
/// One working ideation draft per project; Revision is the value clients echo back as
/// ExpectedRevision for compare-and-swap writes.
/// </summary>
public class IdeationDraftDto
{
    public Guid Id { get; set; }
    public Guid ProjectId { get; set; }
    /// <summary>
    /// Bumped on each draft change; a stale copy in a request is rejected.
    /// </summary>
    public int Revision { get; set; }
    /// <summary>The single working draft title — created eagerly, never "Untitled".</summary>
    public string Name { get; set; } = string.Empty;
    /// <summary>Current Idea conversation thread for this draft session.</summary>
    public string IdeationThreadId { get; set; } = string.Empty;
    /// <summary>Prior session threads kept for handoff lineage and read-only inspection.</summary>
    public List<string> ArchivedIdeationThreadIds { get; set; } = new();
    /// <summary>
    /// Live notes; handoffs keep their own copies, so editing these never changes a sent handoff.
    /// </summary>
    public List<IdeationNoteDto> Notes { get; set; } = new();
    /// <summary>
    /// One entry per brief send, each with its frozen notes snapshot.
    /// </summary>
    public List<IdeationHandoffDto> Handoffs { get; set; } = new();
    /// <summary>Set after the Idea Design agent sends a vague idea back for Design Discovery. Ephemeral.</summary>
    public bool NeedsDesignDirection { get; set; }
}

/// <summary>
/// Looks up one handoff by id within the project.
/// </summary>
public class IdeationHandoffStatusRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid HandoffId { get; set; }
}

/// <summary>
/// PlanningThreadId is empty until there is a thread to point to.
/// </summary>
public class IdeationHandoffStatusDto
{
    public bool Arrived { get; set; }
    /// <summary>Saved requirements thread that received the memo. Arrived and Adopt use it.</summary>
    public string PlanningThreadId { get; set; } = string.Empty;
}

/// <summary>
/// A note is matched by Id for both update and delete.
/// </summary>
public class IdeationNoteDto
{
    public Guid Id { get; set; }
    /// <summary>
    /// True means this draft note is marked as worth keeping.
    /// </summary>
    public bool Shortlisted { get; set; }
    /// <summary>
    /// Free text with no length rule in this shape.
    /// </summary>
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// CreatedAtUtc is a UTC timestamp.
/// </summary>
public class IdeationHandoffDto
{
    /// <summary>
    /// Same id the send request supplied as HandoffId.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Empty until the memo has a receiving requirements thread.
    /// </summary>
    public string PlanningThreadId { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    /// <summary>Self-contained frozen snapshot; later ideation notes do not alter it.</summary>
    public List<IdeationNoteDto> Notes { get; set; } = new();
    /// <summary>
    /// Captured at send time together with Notes.
    /// </summary>
    public string Overview { get; set; } = string.Empty;
    public string Design { get; set; } = string.Empty;
    /// <summary>Set once the handoff has been turned into a real project.</summary>
    public Guid? AdoptedVersionId { get; set; }
}

/// <summary>
/// Saves or deletes one note under the draft revision check.
/// </summary>
public class SaveIdeationNoteRequestDto
{
    public Guid ProjectId { get; set; }
    /// <summary>Draft CAS: the client's last-seen draft revision; a mismatch means another client changed it.</summary>
    public int ExpectedRevision { get; set; }
    /// <summary>
    /// For a delete only the note's Id matters.
    /// </summary>
    public IdeationNoteDto Note { get; set; } = new();
    /// <summary>True removes <see cref="Note"/> by id.</summary>
    public bool Delete { get; set; }
}

/// <summary>
/// Plain-text wrapper for a brief.
/// </summary>
public class IdeationBriefDto
{
    public string Text { get; set; } = string.Empty;
}

/// <summary>
/// One send creates one handoff, carrying the brief plus the prototype and design state captured at
/// that moment.
/// </summary>
public class SendIdeationBriefRequestDto
{
    public Guid ProjectId { get; set; }
    /// <summary>
    /// Nullable, so a send may name no design session.
    /// </summary>
    public Guid? SessionId { get; set; }
    public string Brief { get; set; } = string.Empty;
    /// <summary>Draft CAS: the client's last-seen draft revision; a mismatch rejects the send ("edited elsewhere").</summary>
    public int ExpectedRevision { get; set; }
    /// <summary>Handoff created per send for lineage.</summary>
    public Guid HandoffId { get; set; }
    /// <summary>
    /// The designer's current design files as they attach to the memo: the
    /// user's edits during the session, or the designer's own files when nothing
    /// changed.
    /// </summary>
    public List<DesignFileDto>? DesignFiles { get; set; }
    /// <summary>Draft design revision at send time.</summary>
    public int? DesignRevision { get; set; }
    /// <summary>
    /// Empty by default when no design view is attached.
    /// </summary>
    public string DesignView { get; set; } = string.Empty;
    /// <summary>
    /// Commit the prototype patch is relative to; the patch applies only on top of this baseline.
    /// </summary>
    public string PrototypeBaselineCommit { get; set; } = string.Empty;
    /// <summary>
    /// Diff text against the baseline commit; empty means no prototype changes.
    /// </summary>
    public string PrototypePatch { get; set; } = string.Empty;
    /// <summary>
    /// Files the patch touches, expected to match the contents of PrototypePatch.
    /// </summary>
    public List<string> PrototypeChangedFiles { get; set; } = new();
    /// <summary>
    /// Design screens captured at send time.
    /// </summary>
    public List<IdeationDesignScreenDto> DesignScreens { get; set; } = new();
    /// <summary>
    /// Design file diffs captured at send time.
    /// </summary>
    public List<DesignFileDiffDto> DesignFileDiffs { get; set; } = new();
}

/// <summary>
/// A single request shape for three operations; the fields that matter depend on Operation.
/// </summary>
public class IdeationWorkspaceRequestDto
{
    public Guid ProjectId { get; set; }
    /// <summary>
    /// Session id to open against. Empty lets the server mint a fresh one.
    /// </summary>
    public Guid? SessionId { get; set; }
    /// <summary>Asker token that started the run.</summary>
    public string OwnerToken { get; set; } = "";
    /// <summary>
    /// Client-chosen id for the run it starts; empty by default.
    /// </summary>
    public string ClientRunId { get; set; } = "";
    /// <summary>Status only: names the run the caller expects to still be there.</summary>
    public string ExpectedRunId { get; set; } = "";
    /// <summary>"Status" (default), "Start", or "WriteFile".</summary>
    public string Operation { get; set; } = "Status";
    /// <summary>
    /// Used by WriteFile; ignored by the other operations.
    /// </summary>
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// Full file body written to FilePath for WriteFile.
    /// </summary>
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// ExpectedRevision guards the discard the same way it guards note saves and sends.
/// </summary>
public class DiscardIdeationSessionRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid SessionId { get; set; }
    /// <summary>
    /// Must match the current draft revision or the discard is refused.
    /// </summary>
    public int ExpectedRevision { get; set; }
}

/// <summary>
/// Status and result of the designer workspace run; fields not set by an operation keep their empty
/// defaults.
/// </summary>
public class IdeationWorkspaceDto
{
    /// <summary>Owner captured with <see cref="RunId" /> when that run began.</summary>
    public string OwnerToken { get; set; } = "";
    /// <summary>The run's id: lets a stop from a timed-out caller name the exact turn.</summary>
    public string RunId { get; set; } = "";
    /// <summary>
    /// Defaults to true, so a refusal must set it false and fill Reason.
    /// </summary>
    public bool Success { get; set; } = true;
    /// <summary>
    /// "Off" is the default when no workspace is running.
    /// </summary>
    public string State { get; set; } = "Off";
    /// <summary>When the current run started, in Unix milliseconds.</summary>
    public long? StartedAtUnixMs { get; set; }
    /// <summary>The in-flight turn's phase.</summary>
    public string Phase { get; set; } = "";
    /// <summary>Why a refused or failed start refused or failed.</summary>
    public string Reason { get; set; } = "";
    /// <summary>
    /// Text for display, separate from the machine-readable Reason.
    /// </summary>
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Empty unless a start is waiting on sample answers.
    /// </summary>
    public List<string> MissingSampleAnswers { get; set; } = new();

    /// <summary>
    /// Empty when no preview is running.
    /// </summary>
    public string PreviewUrl { get; set; } = string.Empty;
    /// <summary>
    /// Commit the PrototypePatch and ChangedFiles are measured from.
    /// </summary>
    public string BaselineCommit { get; set; } = string.Empty;
    /// <summary>
    /// Empty by default when no scope is set.
    /// </summary>
    public string DesignScope { get; set; } = string.Empty;
    /// <summary>
    /// Diff of the current edits against BaselineCommit.
    /// </summary>
    public string PrototypePatch { get; set; } = string.Empty;
    /// <summary>
    /// Files touched by PrototypePatch.
    /// </summary>
    public List<string> ChangedFiles { get; set; } = new();
    /// <summary>
    /// True when the designer's worktree has uncommitted edits.
    /// </summary>
    public bool HasEdits { get; set; }
    /// <summary>
    /// The prospective commit's design-file changes in <see cref="DesignFileDto"/>
    /// shape, so the ordinary design editor renders them through the same
    /// component the Design Discovery drafts use.
    /// </summary>
    public List<DesignFileDto>? DesignFiles { get; set; }
    /// <summary>
    /// Revision of the draft these files serve, when the designer is working
    /// from a version's draft. Null outside a version build.
    /// </summary>
    public int? DesignRevision { get; set; }
    /// <summary>
    /// File body returned for a file operation; empty otherwise.
    /// </summary>
    public string Content { get; set; } = string.Empty;
    /// <summary>Repo-relative paths the current edits touch.</summary>
    public List<string> Files { get; set; } = new();
    /// <summary>Design-owned screen files for the Design panel.</summary>
    public List<IdeationDesignScreenDto> DesignScreens { get; set; } = new();
    /// <summary>
    /// Routes the Design panel can open.
    /// </summary>
    public List<DesignRouteDto> DesignRoutes { get; set; } = new();
    /// <summary>
    /// Per-file design changes, in the same shape the send request carries.
    /// </summary>
    public List<DesignFileDiffDto> DesignFileDiffs { get; set; } = new();
    /// <summary>
    /// When true, preview routes are hash-based, so links must use the fragment form.
    /// </summary>
    public bool UsesHashRouter { get; set; }
}

/// <summary>
/// When Committed is false, Draft may be null and Message gives the outcome.
/// </summary>
public class IdeationSessionCommitDto
{
    public bool Committed { get; set; }
    public string Message { get; set; } = string.Empty;
    public IdeationDraftDto? Draft { get; set; }
}
