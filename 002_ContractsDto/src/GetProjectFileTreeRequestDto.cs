/*
 * Asks for a project's file tree; ProjectId and TaskId are optional strings.
 */
namespace Contracts.Dto;

public class GetProjectFileTreeRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string? ProjectId { get; set; }
    public string? TaskId { get; set; }
}
