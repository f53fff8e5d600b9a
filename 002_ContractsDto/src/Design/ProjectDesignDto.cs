using System.Collections.Generic;

namespace Contracts.Dto.Design;

/// <summary>The reviewed design a project has — its screens and the Later list.
/// <c>HasDesign</c> is false for a project with no design.
/// </summary>
public class ProjectDesignDto
{
    /// <summary>
    /// When HasDesign is false, Screens and Later are the empty defaults.
    /// </summary>
    public bool HasDesign { get; set; }

    public int Revision { get; set; }

    public List<DesignScreenDto> Screens { get; set; } = new List<DesignScreenDto>();

    public List<LaterItemDto> Later { get; set; } = new List<LaterItemDto>();
}
