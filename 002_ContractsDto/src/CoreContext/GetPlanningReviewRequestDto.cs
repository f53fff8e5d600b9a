using System;

namespace Contracts.Dto.CoreContext;

/// <summary>
/// A request for the planning change set a thread has staged but not yet committed, so the UI can
/// present it for review.
/// </summary>
public class GetPlanningReviewRequestDto
{
    /// <summary>
    /// Names only the thread; the staged set is found by it.
    /// </summary>
    public Guid ThreadId { get; set; }
}
