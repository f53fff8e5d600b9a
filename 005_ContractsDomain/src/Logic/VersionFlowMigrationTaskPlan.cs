/*
 * Describes one task's place in a migration plan: its identity, status, type, completion time and
 * branch details.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public sealed class VersionFlowMigrationTaskPlan
{
    public Guid Id { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Fully qualified so the name resolves to the domain enum and not to another TaskStatus in
    /// scope.
    /// </summary>
    public Contracts.Domain.Enums.TaskStatus Status { get; init; }
    public TaskType TaskType { get; init; }
    /// <summary>
    /// PhaseOrder and PhaseName can be set after creation, so a task can be placed into a phase
    /// later, while the other fields can only be set when the object is created.
    /// </summary>
    public int PhaseOrder { get; set; }
    public string PhaseName { get; set; } = string.Empty;
    public DateTime? CompletedAtUtc { get; init; }

    public Guid? AssignedUserId { get; init; }
    public string? BranchName { get; init; }
    public bool PlacedByFinishDate { get; init; }
    public bool IsTestDatabaseTask { get; init; }
}
