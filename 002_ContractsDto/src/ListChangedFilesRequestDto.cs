/*
 * Asks for changed files; project name, project id and task id are optional.
 */
namespace Contracts.Dto;

public class ListChangedFilesRequestDto
{
    public string? ProjectName { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
}
