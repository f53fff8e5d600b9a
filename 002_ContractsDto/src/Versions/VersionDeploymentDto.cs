using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

/// <summary>
/// Rollback target for a finished version. Available is true only when the
/// version's most recently completed verifiable frontend task was built from
/// exactly that version's own code (main), so handing its TaskId to
/// DevDeployProjectApp is guaranteed to reproduce that version — newer work never
/// leaks in, including work that lives only in a devbox (which Netlify rollback
/// cannot reach). Frontend-only by design: the gate is frontend-task completion,
/// the rollback is the frontend-only unit, and backend rollback needs its own
/// compatibility rules. When Available is false, UnavailableReason says why
/// (quoting, superseded by a later build, failed/incomplete record, or no record
/// at all).
/// </summary>
public class VersionDeploymentTargetDto
{
    /// <summary>
    /// TaskId is set only when a target task is known.
    /// </summary>
    public Guid VersionId { get; set; }
    public int VersionNumber { get; set; }
    /// <summary>
    /// When false, UnavailableReason says why and TaskId must not be deployed.
    /// </summary>
    public bool Available { get; set; }
    public string UnavailableReason { get; set; } = string.Empty;
    public Guid? TaskId { get; set; }
    public TaskType TaskType { get; set; }
    public string TaskName { get; set; } = string.Empty;
    public string CommitSha { get; set; } = string.Empty;
    public string Branch { get; set; } = string.Empty;
}

/// <summary>Finished versions that could be handed to DevDeployProjectApp as a rollback target.</summary>
public class VersionRollbackOptionsDto
{
    /// <summary>
    /// One entry per finished version, including unavailable ones with their reasons.
    /// </summary>
    public List<VersionDeploymentTargetDto> Options { get; set; } = new();
}
