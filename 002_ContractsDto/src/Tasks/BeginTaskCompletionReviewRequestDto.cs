namespace Contracts.Dto.Tasks;

/// <summary>
/// Ids arrive as strings here, unlike the Guid ids on the other task requests.
/// </summary>
public class BeginTaskCompletionReviewRequestDto
{
    /// <summary>
    /// The project id containing hidden context to read.
    /// </summary>
    public string ProjectId { get; set; } = string.Empty;

    /// <summary>
    /// The task id being reviewed.
    /// </summary>
    public string TaskId { get; set; } = string.Empty;

    /// <summary>
    /// The implementation thread id being reviewed.
    /// </summary>
    public string ThreadId { get; set; } = string.Empty;
}
