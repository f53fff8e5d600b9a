/*
 * One checklist entry: its Id, its text, and whether it is done.
 */
namespace Contracts.Dto.Tasks;

public class TaskChecklistItemDto
{
    public Guid Id { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool IsDone { get; set; }
}
