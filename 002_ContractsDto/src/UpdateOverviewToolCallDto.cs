namespace Contracts.Dto;

/// <summary>
/// Update-specific DTO for tool argument payloads.
/// </summary>
public class UpdateOverviewToolCallDto
{
    /// <summary>
    /// Overview text given as a tool argument.
    /// </summary>
    public string Overview { get; set; } = string.Empty;
}
