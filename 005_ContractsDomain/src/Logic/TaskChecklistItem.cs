/*
 * One checklist line on a task, with its own Guid and a done flag.
 */
namespace Contracts.Domain.Logic;

public class TaskChecklistItem
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Text { get; set; } = string.Empty;

    public bool IsDone { get; set; }
}
