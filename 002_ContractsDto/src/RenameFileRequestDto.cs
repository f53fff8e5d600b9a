/*
 * Asks to rename a file in a named project, from one relative path to another; all fields default
 * to empty.
 */
namespace Contracts.Dto;

public class RenameFileRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string SourceRelativeFilePath { get; set; } = string.Empty;
    public string TargetRelativeFilePath { get; set; } = string.Empty;
}
