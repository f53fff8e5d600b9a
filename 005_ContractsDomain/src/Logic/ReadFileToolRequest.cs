/*
 * Input for reading a file, optionally limited to a line range and with line numbers.
 */
namespace Contracts.Domain.Logic;

public class ReadFileToolRequest
{
    public string FilePath { get; set; } = string.Empty;
    public int? StartLine { get; set; }
    public int? EndLine { get; set; }
    public bool? IncludeLineNumber { get; set; }
}
