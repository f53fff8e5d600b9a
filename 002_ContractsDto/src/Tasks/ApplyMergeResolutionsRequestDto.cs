/*
 * Request carrying resolved file contents for merge conflicts on one task.
 */
namespace Contracts.Dto.Tasks;

public class ApplyMergeResolutionsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public List<ConflictResolutionDto> Resolutions { get; set; } = new();
}
