/*
 * Request carrying only a project id, with no other version fields.
 */
namespace Contracts.Dto.Versions;

public class CreateVersionRequestDto
{
    public Guid ProjectId { get; set; }
}
