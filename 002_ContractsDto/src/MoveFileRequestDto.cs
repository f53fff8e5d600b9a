/*
 * Asks to move one file within a project between two relative paths.
 */
namespace Contracts.Dto;

public class MoveFileRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string SourceRelativeFilePath { get; set; } = string.Empty;
    public string TargetRelativeFilePath { get; set; } = string.Empty;
}
