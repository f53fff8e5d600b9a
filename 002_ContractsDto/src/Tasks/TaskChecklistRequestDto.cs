/*
 * Checklist request for one task. Operation defaults to "Get" and sits alongside items, an
 * optional item id and done state, text, and ordered ids.
 */
namespace Contracts.Dto.Tasks;

public class TaskChecklistRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public string Operation { get; set; } = "Get";
    public List<TaskChecklistItemDto> Items { get; set; } = new();
    public Guid? ItemId { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool? IsDone { get; set; }
    public List<Guid> OrderedIds { get; set; } = new();
}
