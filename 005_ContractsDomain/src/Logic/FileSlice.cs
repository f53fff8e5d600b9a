/*
 * Carries a range of file content with its line bounds, total line count and truncation flag.
 */
namespace Contracts.Domain.Logic;

public class FileSlice
{
    public string Content { get; set; } = string.Empty;
    public int StartLine { get; set; }
    public int EndLine { get; set; }
    public int TotalLines { get; set; }
    public bool IsTruncated { get; set; }
    public string? Message { get; set; }
}
