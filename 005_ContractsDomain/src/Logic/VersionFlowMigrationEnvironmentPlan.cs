/*
 * Describes one environment's part in a migration. Name, Published and SetupIncomplete can only be
 * set when the object is created. Choice and the running-task and version fields can change
 * afterwards.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public sealed class VersionFlowMigrationEnvironmentPlan
{
    public string Name { get; init; } = string.Empty;
    public MigrationEnvironmentChoice Choice { get; set; }
    public bool Published { get; init; }
    /// <summary>
    /// The running-task Id, name and completion time are separate nullable fields, and nothing here
    /// keeps them consistent with each other.
    /// </summary>
    public Guid? RunningTaskId { get; set; }
    public string? RunningTaskName { get; set; }
    public DateTime? RunningTaskCompletedAtUtc { get; set; }
    public int? VersionNumberAfter { get; set; }
    public bool SetupIncomplete { get; init; }
}
