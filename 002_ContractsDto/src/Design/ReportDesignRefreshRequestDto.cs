using System;
using System.Collections.Generic;

namespace Contracts.Dto.Design;

/// <summary>The refresh worker's verdicts on the design screens, delivered against the
/// <c>Revision</c> the worked <see cref="DesignGoalsDto"/> was read at.</summary>
public class ReportDesignRefreshRequestDto
{
    public Guid ProjectId { get; set; }

    /// <summary>
    /// Must be the Revision of the DesignGoalsDto that was read, so verdicts match the goals they
    /// judged.
    /// </summary>
    public int Revision { get; set; }

    public List<DesignScreenRefreshDto> Screens { get; set; } = new List<DesignScreenRefreshDto>();
}
