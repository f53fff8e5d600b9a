/*
 * One screen's refresh verdict: whether it needs a refresh, whether its goal is built, and a
 * reason.
 */
using System;

namespace Contracts.Dto.Design;

public class DesignScreenRefreshDto
{
    public Guid ScreenId { get; set; }

    public bool NeedsRefresh { get; set; }

    public bool GoalBuilt { get; set; }

    public string Reason { get; set; } = string.Empty;
}
