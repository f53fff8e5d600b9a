namespace Contracts.Dto.Design;

public class DesignFileDiffDto
{
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Unified diff from the design base to the design file; empty when they are equal.
    /// </summary>
    public string Diff { get; set; } = string.Empty;
}
