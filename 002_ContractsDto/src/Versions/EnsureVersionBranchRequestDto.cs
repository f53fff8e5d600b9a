/*
 * Carries only the id of the project whose version branch the request concerns.
 */
namespace Contracts.Dto.Versions;

public class EnsureVersionBranchRequestDto
{
    public Guid ProjectId { get; set; }
}
