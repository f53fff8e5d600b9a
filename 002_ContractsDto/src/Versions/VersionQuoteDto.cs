/*
 * Holds GetVersionRequestDto, a project and version id pair, and VersionQuoteDto, which gives a
 * version's quote state along with optional request and completion times.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class GetVersionRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
}

public class VersionQuoteDto
{
    public Guid ProjectVersionId { get; set; }
    public VersionQuoteState State { get; set; }
    public DateTime? RequestedAtUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
}
