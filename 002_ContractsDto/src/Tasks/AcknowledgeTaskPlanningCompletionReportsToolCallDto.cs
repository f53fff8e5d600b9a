/*
 * Tool-call payload holding task ids; the list starts empty rather than null.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Dto.Tasks;

public class AcknowledgeTaskPlanningCompletionReportsToolCallDto
{
    public List<Guid> TaskIds { get; set; } = [];
}
