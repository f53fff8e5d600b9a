/*
 * Summarizes a local git operation with a success flag, a result kind and a message for the user.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.LocalGit;

public class LocalGitOperationResultDto
{
    public bool Success { get; set; }
    public LocalGitOperationResultKind Kind { get; set; }
    public string UserMessage { get; set; } = string.Empty;
    public string? CommitSha { get; set; }
    /// <summary>
    /// Failure, Conflict, CtaKind and RelatedTaskId are nullable and stay null unless set.
    /// </summary>
    public LocalGitFailureDto? Failure { get; set; }
    public LocalGitConflictReportDto? Conflict { get; set; }
    public GitCheckoutBlockedCtaKind? CtaKind { get; set; }
    public string? RelatedTaskId { get; set; }
}
