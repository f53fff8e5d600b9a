/*
 * Request to look up a task in a project by its branch name.
 */
namespace Contracts.Dto.Tasks;

public class GetTaskByBranchNameRequestDto
{
    public Guid ProjectId { get; set; }
    public string BranchName { get; set; } = string.Empty;
}
