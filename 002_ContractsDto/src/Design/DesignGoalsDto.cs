using System.Collections.Generic;

namespace Contracts.Dto.Design;

/// <summary>The design's build goals, screen by screen, each with its goal layers.
/// </summary>
public class DesignGoalsDto
{
    /// <summary>
    /// Revision ties these goals to the design revision a refresh report must echo back.
    /// </summary>
    public int Revision { get; set; }

    public List<DesignScreenGoalsDto> Screens { get; set; } = new List<DesignScreenGoalsDto>();
}
