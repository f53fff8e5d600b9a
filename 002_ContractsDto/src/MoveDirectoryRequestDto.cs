/*
 * Asks to move a directory within a project, from one relative path to another.
 */
namespace Contracts.Dto;

public class MoveDirectoryRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string SourceRelativeDirectoryPath { get; set; } = string.Empty;
    public string TargetRelativeDirectoryPath { get; set; } = string.Empty;
}
