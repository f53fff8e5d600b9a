/*
 * Request identifying one task by id inside a given project version.
 */
namespace Contracts.Dto.Versions;

public class GetVersionTaskDetailsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid TaskId { get; set; }
}
