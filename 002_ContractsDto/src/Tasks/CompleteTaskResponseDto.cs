/*
 * Result of completing a task, including whether repository changes were merged.
 */
namespace Contracts.Dto.Tasks;

public class CompleteTaskResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public bool RepositoryChangesMerged { get; set; }
}
