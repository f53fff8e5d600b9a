/*
 * Request linking a thread, by Guid id, to a project version's requirements coordinator.
 */
namespace Contracts.Dto.Versions;

public class SetVersionRequirementsCoordinatorThreadRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid ThreadId { get; set; }
}
