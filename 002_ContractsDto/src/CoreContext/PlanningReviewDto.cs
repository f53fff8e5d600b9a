using System;
using System.Collections.Generic;

namespace Contracts.Dto.CoreContext;

/// <summary>
/// The planning change set a thread has staged but not yet committed — the payload of
/// <c>GetPlanningReview</c>.
/// </summary>
public class PlanningReviewDto
{
    public Guid ThreadId { get; set; }

    public Guid ProjectId { get; set; }

    public List<PlanningChangeDto> Changes { get; set; } = new();
}
