/*
 * Returns workflows as id and name pairs; the list starts empty rather than null.
 */
using System.Collections.Generic;

namespace Contracts.Dto.CoreContext;

public class GetWorkflowListResponseDto
{
    public List<WorkflowIdNameDto> Workflows { get; set; } = new();
}
