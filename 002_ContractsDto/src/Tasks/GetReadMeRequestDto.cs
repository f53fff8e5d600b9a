/*
 * Request naming the project whose readme is fetched.
 */
namespace Contracts.Dto.Tasks;

public class GetReadMeRequestDto
{
    public Guid ProjectId { get; set; }
}
