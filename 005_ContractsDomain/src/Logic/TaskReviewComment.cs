/*
 * Review comment on a task, optionally tied to a file, whose resolution fields record who resolved
 * it, when and at which commit.
 */
namespace Contracts.Domain.Logic;

public class TaskReviewComment
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? UserId { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string? Content { get; set; } // Markdown supported
    public string? FileName { get; set; }
    public string? FilePath { get; set; }
    /// <summary>
    /// Starts unresolved; the Resolved fields stay null until set.
    /// </summary>
    public bool IsResolved { get; set; } = false;
    public string? ResolvedByUserId { get; set; }
    public DateTime? ResolvedTimestamp { get; set; }
    public string? ResolvedCommitSha { get; set; }
}
