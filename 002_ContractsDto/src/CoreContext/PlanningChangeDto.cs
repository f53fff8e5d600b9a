using System;
using System.Collections.Generic;
using Contracts.Domain.Enums;

namespace Contracts.Dto.CoreContext;

/// <summary>
/// One planning edit staged for review — the wire shape of a <c>PlanningChange</c> document.
/// </summary>
public class PlanningChangeDto
{
    /// <summary>
    /// Kind decides which of the optional fields apply.
    /// </summary>
    public PlanningChangeKind Kind { get; set; }

    /// <summary>
    /// Id is a string, matching the ids in ResolvePlanningReviewRequestDto.KeptChangeIds.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    public PlanningChangeStatus Status { get; set; }

    public string? Overview { get; set; }

    /// <summary>The existing workflow a workflow change edits; null when there is none.</summary>
    public Guid? WorkflowId { get; set; }

    public string? Name { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// Upsert and RemoveKeys start empty, so an unused side is an empty list rather than null.
    /// </summary>
    public List<SystemContextDefinitionItemUpsertDto> Upsert { get; set; } = new();

    public List<string> RemoveKeys { get; set; } = new();

    /// <summary>The tool result the authoring session saw for this change.</summary>
    public string ResultMessage { get; set; } = string.Empty;

    public string? ChangeSummary { get; set; }
}
