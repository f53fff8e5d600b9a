namespace Contracts.Dto;

/// <summary>
/// One matching line: the repo-relative file path, its one-based line number and the line text.
/// </summary>
public class FindInCodebaseResultDto
{
    public string FilePath { get; set; } = string.Empty;
    public int LineNumber { get; set; }
    public string LineContent { get; set; } = string.Empty;
}
