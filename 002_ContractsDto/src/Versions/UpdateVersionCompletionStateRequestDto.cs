/*
 * Request setting a project version's completion state to one VersionCompletionState value.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class UpdateVersionCompletionStateRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public VersionCompletionState CompletionState { get; set; }
}
