/*
 * Describes one build diagnostic: file path, line, column, error code, message and severity.
 */
namespace Contracts.Dto;

public class BuildErrorDto
{
    public string FilePath { get; set; } = string.Empty;
    public int Line { get; set; }
    public int Column { get; set; }
    public string ErrorCode { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Severity is free text, not an enum.
    /// </summary>
    public string Severity { get; set; } = string.Empty;
}
