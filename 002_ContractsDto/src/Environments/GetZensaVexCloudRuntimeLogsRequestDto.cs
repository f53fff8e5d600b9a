using System;

namespace Contracts.Dto.Environments;

/// <summary>
/// Request to read runtime logs for a ZensaVex Cloud environment.
/// </summary>
public class GetZensaVexCloudRuntimeLogsRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 500 entries when the caller leaves MaxEntries unset.
    /// </summary>
    public int MaxEntries { get; set; } = 500;
    /// <summary>
    /// Both bounds are optional; a null StartUtc or EndUtc leaves that side of the window open.
    /// </summary>
    public DateTime? StartUtc { get; set; }
    public DateTime? EndUtc { get; set; }
    /// <summary>
    /// Optional resume marker; logs returned are after this cursor.
    /// </summary>
    public string? AfterCursor { get; set; }
}
