/*
 * Ties a task to a commit and the tasks up to it, and all three must be set when the object is
 * created.
 */
namespace Contracts.Domain.Logic.Versioning;

public sealed class VersionDeploymentPoint
{
    public required PlanningTaskBase Task { get; init; }
    public required string CommitSha { get; init; }
    public required IReadOnlyList<PlanningTaskBase> TasksThroughTarget { get; init; }
}
