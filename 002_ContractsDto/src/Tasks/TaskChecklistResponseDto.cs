/*
 * Checklist reply: success flag, message text, and the returned checklist items.
 */
namespace Contracts.Dto.Tasks;

public class TaskChecklistResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public List<TaskChecklistItemDto> Checklist { get; set; } = new();
}
