/*
 * Display data for a task: its id, name, type, and related commit SHAs.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Tasks;

public class TaskDisplayDto
{
    public Guid TaskId { get; set; }
    public string TaskName { get; set; } = string.Empty;
    public TaskType TaskType { get; set; }
    public List<string> CommitShas { get; set; } = new();
}
