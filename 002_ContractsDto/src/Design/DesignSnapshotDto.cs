/*
 * A design snapshot at a base commit, with two revision counters, an update time, two sync flags
 * and the files.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Dto.Design;

public class DesignSnapshotDto
{
    public int Revision { get; set; }

    public int DesignRevision { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// NeedsSync and HasPendingSync are independent flags; nothing here keeps them consistent with
    /// each other.
    /// </summary>
    public bool NeedsSync { get; set; }

    public bool HasPendingSync { get; set; }

    public string BaseCommit { get; set; } = string.Empty;

    public List<DesignFileDto> Files { get; set; } = new List<DesignFileDto>();
}
