/*
 * Request identifying the project version whose task queue is wanted.
 */
namespace Contracts.Dto.Versions;

public class GetVersionTaskQueueRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
}
