namespace Contracts.Dto;

public class FindInCodebaseRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
    /// <summary>
    /// Optional repo-relative file or folder that limits the search.
    /// </summary>
    public string? FilePath { get; set; }
}
