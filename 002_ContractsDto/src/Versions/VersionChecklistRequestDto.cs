/*
 * Checklist shapes for one version: an item type plus two request types that share the same
 * operation fields. VersionChecklistRequestDto adds project and version ids, and
 * VersionChecklistToolDto carries the same fields without them. Operation determines which of the
 * other fields a handler reads; lists start empty and the id and done fields are nullable.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class VersionChecklistItemDto
{
    public Guid Id { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool IsDone { get; set; }
}

public class VersionChecklistRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public VersionChecklistOperation Operation { get; set; }
    public Guid? ItemId { get; set; }
    public string Text { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a request can leave the done flag unset instead of forcing false.
    /// </summary>
    public bool? IsDone { get; set; }
    public List<Guid> OrderedIds { get; set; } = new();
    public List<VersionChecklistItemDto> Items { get; set; } = new();
}

/// <summary>
/// Model tool payload for <c>manage_version_checklist</c>.
/// Does not include Riff project or version identifiers — those are supplied by the server.
/// </summary>
public class VersionChecklistToolDto
{
    /// <summary>
    /// Same fields and defaults as VersionChecklistRequestDto, minus project and version ids.
    /// </summary>
    public VersionChecklistOperation Operation { get; set; }
    public Guid? ItemId { get; set; }
    public string Text { get; set; } = string.Empty;
    public bool? IsDone { get; set; }
    public List<Guid> OrderedIds { get; set; } = new();
    public List<VersionChecklistItemDto> Items { get; set; } = new();
}
