/*
 * Request linking a thread, by Guid id, to a project version's implementation planning.
 */
namespace Contracts.Dto.Versions;

public class SetVersionImplementationPlanningThreadRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid ThreadId { get; set; }
}
