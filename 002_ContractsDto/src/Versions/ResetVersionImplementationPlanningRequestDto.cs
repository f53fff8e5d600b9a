/*
 * Request identifying the project version whose implementation planning is reset.
 */
namespace Contracts.Dto.Versions;

public class ResetVersionImplementationPlanningRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
}
