/*
 * Request naming one planning task by Id inside a project version.
 */
namespace Contracts.Dto.Versions;

public class DeleteVersionPlanningTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid Id { get; set; }
}
