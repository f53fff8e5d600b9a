/*
 * Groups goal files under one handoff id and a base commit string; Files starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Dto.Design;

public class DesignGoalLayerDto
{
    public Guid HandoffId { get; set; }

    public string BaseCommit { get; set; } = string.Empty;

    public List<DesignGoalFileDto> Files { get; set; } = new List<DesignGoalFileDto>();
}
