/*
 * Task-branch checkout outcome: success, missing-branch and file-in-use flags, message, and
 * optional git failure.
 */
namespace Contracts.Dto.Tasks;

public class TaskBranchCheckoutResultDto
{
    public bool Success { get; set; }
    public bool MissingBranch { get; set; }
    public bool FileInUse { get; set; }
    public string Message { get; set; } = string.Empty;
    public GitFailureInfoDto? Failure { get; set; }
}
