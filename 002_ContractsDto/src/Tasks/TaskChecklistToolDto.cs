/*
 * Tool-call checklist arguments matching TaskChecklistRequestDto without ProjectId and TaskId;
 * Operation also defaults to "Get".
 */
namespace Contracts.Dto.Tasks;

public class TaskChecklistToolDto
{
    public string Operation { get; set; } = "Get";
    public List<TaskChecklistItemDto> Items { get; set; } = new();
    public Guid? ItemId { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool? IsDone { get; set; }
    public List<Guid> OrderedIds { get; set; } = new();
}
