namespace Contracts.Dto;

public class GetProjectFileTreeAtRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string? ProjectId { get; set; }
    public string? TaskId { get; set; }
    /// <summary>
    /// Folder relative to the project root; blank means the root itself.
    /// </summary>
    public string? BaseDirectory { get; set; }
}
