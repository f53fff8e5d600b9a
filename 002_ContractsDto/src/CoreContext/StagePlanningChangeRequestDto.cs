using System;

namespace Contracts.Dto.CoreContext;

/// <summary>
/// The author editing one staged planning change directly in the review UI rather than asking the
/// planner to.
/// </summary>
public class StagePlanningChangeRequestDto
{
    /// <summary>
    /// Carries ProjectId as well as ThreadId, unlike the review read request.
    /// </summary>
    public Guid ProjectId { get; set; }

    public Guid ThreadId { get; set; }

    /// <summary>
    /// Change defaults to a new instance, so it is never null after construction.
    /// </summary>
    public PlanningChangeDto Change { get; set; } = new();
}
