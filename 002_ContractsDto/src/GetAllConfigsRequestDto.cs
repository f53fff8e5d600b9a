/*
 * Asks for all configs of a project; TaskId is an optional string, not a Guid.
 */
namespace Contracts.Dto;

public class GetAllConfigsRequestDto
{
    public Guid ProjectId { get; set; }
    public string? TaskId { get; set; }
}
