/*
 * Groups one phase of tasks within a migration update, with its kind, sort order and name.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public sealed class VersionFlowMigrationPhasePlan
{
    public MigrationUpdateKind Kind { get; init; }
    public int Order { get; init; }
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Has only a getter, so the list cannot be replaced, though tasks can still be added or
    /// removed.
    /// </summary>
    public List<VersionFlowMigrationTaskPlan> Tasks { get; } = new();
}
