/*
 * Request carrying only the project id whose active version is wanted.
 */
namespace Contracts.Dto.Versions;

public class GetActiveVersionRequestDto
{
    public Guid ProjectId { get; set; }
}
