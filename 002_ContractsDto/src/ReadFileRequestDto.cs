/*
 * Asks to read one file of a named project, optionally bounded by start and end lines, with or
 * without line numbers.
 */
namespace Contracts.Dto;

public class ReadFileRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string? RelativeFilePath { get; set; }
    public long? StartLine { get; set; }
    public long? EndLine { get; set; }
    public bool IncludeLineNumber { get; set; }
}
