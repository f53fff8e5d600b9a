/*
 * Wraps one project Guid; GetProjectFull takes it as its request.
 */
namespace Contracts.Dto;

public class ProjectIdDto
{
    public Guid ProjectId { get; set; }
}
