/*
 * Request linking a task comment, by CommentId, to the commit SHA recorded as resolving it.
 */
namespace Contracts.Dto.Tasks;

public class SetResolvedCommentCommitRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public Guid CommentId { get; set; }
    public string CommitSha { get; set; } = string.Empty;
}
