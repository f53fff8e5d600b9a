using System.Text.Json.Serialization;
using Contracts.Domain.Enums;
using Contracts.Dto.Chat;

namespace Contracts.Dto.Tasks;

/// <summary>
/// Full view of one planned task; list members default to empty, so clients can iterate without
/// null checks.
/// </summary>
public class PlannedTaskDto
{
    /// <summary>
    /// A new instance gets a fresh id unless deserialization overwrites it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string? CompletionReportMarkdown { get; set; }
    public string DevelopmentNarrative { get; set; } = string.Empty;
    public List<TaskAttachmentDto> Attachments { get; set; } = new();
    /// <summary>The baseline commit the task Prototype patch applies onto.</summary>
    public string PrototypeBaselineCommit { get; set; } = string.Empty;
    /// <summary>Diffs of the files the task Prototype file changed, from the baseline to the current commit.</summary>
    public string PrototypePatch { get; set; } = string.Empty;
    /// <summary>Which files the task Prototype file changed.</summary>
    public List<string> PrototypeChangedFiles { get; set; } = new();
    /// <summary>The screens or parts of the project design this task touches; empty for work with no design.</summary>
    public List<string> DesignParts { get; set; } = new();
    public List<TaskChecklistItemDto> Checklist { get; set; } = new();
    public List<TaskDependencySummaryDto> DependsOnTasks { get; set; } = new();
    public List<Guid> DependsOnTaskIds { get; set; } = new();
    public List<string> DependsOnTaskNames { get; set; } = new();
    /// <summary>
    /// Defaults to Guid.Empty rather than null, so an unset value still reads as non-null.
    /// </summary>
    public Guid? AssignedToUserId { get; set; } = Guid.Empty;
    public List<ThreadSummaryDto> ImplementationThreads { get; set; } = new();

    /// <summary>
    /// Serialized as the enum name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Contracts.Domain.Enums.TaskStatus Status { get; set; }
    public string BranchName { get; set; } = string.Empty;
    public string PullRequestUrl { get; set; } = string.Empty;
    public List<string> CommitIds { get; set; } = new();
    public List<ConfigDiffDto> ConfigDiffs { get; set; } = new();
    public string BaseBranchName { get; set; } = string.Empty;
    public bool CanResumeOrImplement { get; set; }
    /// <summary>
    /// Serialized as the enum name rather than its number.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Contracts.Domain.Enums.TaskType TaskType { get; set; }
    /// <summary>The task's MVP version id; null for the hidden initial MVP.</summary>
    public Guid? VersionId { get; set; }
    /// <summary>The task's version number; null for the hidden initial MVP.</summary>
    public int? VersionNumber { get; set; }
}
