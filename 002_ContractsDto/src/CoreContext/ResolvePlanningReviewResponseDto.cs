using System.Collections.Generic;

namespace Contracts.Dto.CoreContext;

/// <summary>
/// What resolving the review produced. <see cref="Changes"/> is the change set after resolution,
/// so the UI can re-present it without a second read.
/// </summary>
public class ResolvePlanningReviewResponseDto
{
    /// <summary>
    /// Whether the planner should be told about the author's choices on its next turn.
    /// </summary>
    public bool PlannerShouldRespond { get; set; }

    /// <summary>
    /// The recomputed context after committing, or null when there is none.
    /// </summary>
    public SystemContextDto? SystemContext { get; set; }

    /// <summary>
    /// Changes starts as an empty list rather than null.
    /// </summary>
    public List<PlanningChangeDto> Changes { get; set; } = new();
}
