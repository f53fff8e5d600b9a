/*
 * Request to find a project's tasks from a list of commit strings.
 */
namespace Contracts.Dto.Tasks;

public class GetTasksByCommitsRequestDto
{
    public Guid ProjectId { get; set; }
    public List<string> Commits { get; set; } = new();
}
