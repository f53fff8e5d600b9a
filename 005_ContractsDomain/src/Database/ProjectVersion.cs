/*
 * A project version's id, current phase and completion state, and whether it completed without any
 * work.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

public class ProjectVersion
{
    public Guid Id { get; set; }
    public VersionCurrentPhase CurrentPhase { get; set; }
    public VersionCompletionState CompletionState { get; set; }
    public bool CompletedWithoutWork { get; set; }
}
