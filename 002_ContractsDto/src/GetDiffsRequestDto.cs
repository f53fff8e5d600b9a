/*
 * Asks for diffs; project name, project id and task id are all optional.
 */
namespace Contracts.Dto;

public class GetDiffsRequestDto
{
    public string? ProjectName { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
}
