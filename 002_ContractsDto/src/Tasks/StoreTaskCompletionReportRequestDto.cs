namespace Contracts.Dto.Tasks;

/// <summary>
/// Stores a task's completion report along with the design parts it delivered.
/// </summary>
public class StoreTaskCompletionReportRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public string CompletionReportMarkdown { get; set; } = string.Empty;
    /// <summary>The design parts this task's implementation actually delivered; empty when other work is still owed.</summary>
    public List<string> DesignPartsDelivered { get; set; } = [];
}
