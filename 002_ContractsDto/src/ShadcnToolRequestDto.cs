namespace Contracts.Dto;

public class ShadcnToolRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    /// <summary>
    /// "Search", "View" or "Add".
    /// </summary>
    public string? Operation { get; set; }
    /// <summary>
    /// Search text for "Search".
    /// </summary>
    public string? Query { get; set; }
    /// <summary>
    /// Component names for "View" and "Add".
    /// </summary>
    public List<string> Components { get; set; } = new();
}
