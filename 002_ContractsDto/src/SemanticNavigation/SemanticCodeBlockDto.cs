namespace Contracts.Dto.SemanticNavigation;

/// <summary>
/// One piece of a semantic read: Kind says what it is ("Summary", "Method", "StartMethod", ...),
/// Symbol names it, and Text holds the line-numbered source between StartLine and EndLine (one-based).
/// </summary>
public class SemanticCodeBlockDto
{
    public string Kind { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public int StartLine { get; set; }
    public int EndLine { get; set; }
    public string Text { get; set; } = string.Empty;
}
