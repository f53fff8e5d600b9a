/*
 * Describes one change to a workflow: its kind, the tasks involved, a proposed name and
 * description, and the time it was promoted, which is null until set.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class WorkflowDiffRecord
{
    /// <summary>
    /// Each new record gets a fresh Guid unless one is assigned.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public PendingChangeStatus DiffType { get; set; }
    public List<Guid> TaskIds { get; set; } = new();
    public bool IsPlanned { get; set; }
    public string? ChangeSummary { get; set; }
    public string? ProposedName { get; set; }
    public string? ProposedDescription { get; set; }
    public DateTime? PromotedAtUtc { get; set; }
}
