using System.Text.Json.Serialization;
using Contracts.Domain.Enums;

namespace Contracts.Dto.Tasks;

/// <summary>
/// Compact task entry for planning lists and pages.
/// </summary>
public class PlanningTaskSummaryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>The task's MVP version id; null for the hidden initial MVP.</summary>
    public Guid? VersionId { get; set; }
    /// <summary>The task's version number; null for the hidden initial MVP.</summary>
    public int? VersionNumber { get; set; }
    /// <summary>
    /// Shown alongside the nullable version fields, so it is non-null even without a version.
    /// </summary>
    public string VersionName { get; set; } = string.Empty;
    /// <summary>True when this task belongs to the user's active MVP version.</summary>
    public bool IsActiveVersion { get; set; }
    public string PlanningPhaseName { get; set; } = string.Empty;
    public int PlanningPhaseOrder { get; set; }
    public string DevelopmentNarrative { get; set; } = string.Empty;
    public List<Guid> DependsOnTaskIds { get; set; } = new();
    public List<string> DependsOnTaskNames { get; set; } = new();
    /// <summary>
    /// Serialized as the enum name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Contracts.Domain.Enums.TaskStatus Status { get; set; }
    public Guid? AssignedToUserId { get; set; }
    public bool CanResumeOrImplement { get; set; }
    /// <summary>
    /// Serialized as the enum name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TaskType TaskType { get; set; }
}
