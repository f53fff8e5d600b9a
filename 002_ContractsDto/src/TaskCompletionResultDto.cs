/*
 * Result of completing a task: a success flag and message, backend and frontend build results, the
 * commit, thread details and the git operation result. The reference properties have no defaults
 * and start null.
 */
using Contracts.Dto.LocalGit;

namespace Contracts.Dto
{
    public class TaskCompletionResultDto
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public BuildResultDto BackendBuild { get; set; }
        public BuildResultDto FrontendBuild { get; set; }
        public string CommitSha { get; set; }
        public string ThreadId { get; set; }
        public bool NewThread { get; set; }
        public bool ShouldRefreshThread { get; set; }
        public string RefreshThreadToken { get; set; }
        public LocalGitOperationResultDto GitOperation { get; set; }
    }
}
