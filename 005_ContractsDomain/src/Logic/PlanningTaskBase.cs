/*
 * Shared shape of a planned development task: its phase, narrative, design parts, checklist,
 * dependencies and acceptance criteria, plus a delivery trail of chat threads, commits, branch,
 * pull request and config diffs, then review comments and a completion report. Subclasses supply
 * TaskType as a read-only value, so each concrete task kind fixes its type in code rather than
 * storing it. Every list starts empty and Id gets a fresh Guid on construction, so a newly built
 * task holds no null lists.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.Versioning; 

namespace Contracts.Domain.Logic;

public abstract class PlanningTaskBase 
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public int PlanningPhaseOrder { get; set; }
    /// <summary>
    /// A task given no phase name falls under this default.
    /// </summary>
    public string PlanningPhaseName { get; set; } = "General improvements";
    public string Name { get; set; } = string.Empty;
    public string DevelopmentNarrative { get; set; } = string.Empty;
    public List<TaskAttachment> Attachments { get; set; } = new();
    public List<string> DesignParts { get; set; } = new();
    public List<string> DesignPartsDelivered { get; set; } = new();
    public List<TaskChecklistItem> Checklist { get; set; } = new();
    public List<Guid> DependsOnTaskIds { get; set; } = new();
    public List<string> AcceptanceCriteria { get; set; } = new();
    public List<Guid> ImplementationChatThreadIds { get; set; } = new();
    public List<string> CommitIds { get; set; } = new();
    public string BranchName { get; set; } = string.Empty;
    public string PullRequestUrl { get; set; } = string.Empty;
    public List<ConfigDiff> ConfigDiffs { get; set; } = new();
    public Enums.TaskStatus Status { get; set; }
    public string? TestingInstructions { get; set; }
    public List<TaskReviewComment> ReviewComments { get; set; } = new();
    public Guid? AssignedUserId { get; set; }
    public abstract TaskType TaskType { get; }
    public PrototypePatchArtifact? PrototypePatch { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public string? CompletionReportMarkdown { get; set; }
    public bool? CompletionReportSeenByTaskPlanning { get; set; }
}
