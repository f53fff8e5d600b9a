/*
 * Request identifying the project version whose task planning view is wanted.
 */
namespace Contracts.Dto.Versions;

public class GetVersionTaskPlanningViewRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
}
