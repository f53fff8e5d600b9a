using Contracts.Domain.Enums;

namespace Contracts.Dto.Projects;

/// <summary>
/// On failure, CurrentBranchName, RelatedTaskId and CtaKind tell the user which branch and task
/// keep main from being checked out; each may be null.
/// </summary>
public class PrepareLatestMainForLocalRunResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? CurrentBranchName { get; set; }
    public string? RelatedTaskId { get; set; }
    public GitCheckoutBlockedCtaKind? CtaKind { get; set; }
}
