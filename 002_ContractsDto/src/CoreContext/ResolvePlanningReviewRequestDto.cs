using System;
using System.Collections.Generic;

namespace Contracts.Dto.CoreContext;

/// <summary>
/// The author's review of a thread's staged planning change set. The ids in
/// <see cref="KeptChangeIds"/> are the changes to keep; a caller submits the full kept set.
/// </summary>
public class ResolvePlanningReviewRequestDto
{
    /// <summary>
    /// KeptChangeIds is the whole kept set, not a delta; any change whose id is left out is not
    /// kept.
    /// </summary>
    public Guid ThreadId { get; set; }

    public List<string> KeptChangeIds { get; set; } = new();
}
