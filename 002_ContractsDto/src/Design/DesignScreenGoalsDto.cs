/*
 * Holds one screen's goal layers with its id, its name and an AllPartsBuilt flag; Goals starts as
 * an empty list.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Dto.Design;

public class DesignScreenGoalsDto
{
    public Guid ScreenId { get; set; }

    public string Name { get; set; } = string.Empty;

    public bool AllPartsBuilt { get; set; }

    public List<DesignGoalLayerDto> Goals { get; set; } = new List<DesignGoalLayerDto>();
}
