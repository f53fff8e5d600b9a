namespace Contracts.Dto;

public class ShadcnToolResultDto
{
    public bool Success { get; set; }
    public string? Operation { get; set; }
    public string? Message { get; set; }
    /// <summary>
    /// The text the operation produced: search hits, component source, or the add log.
    /// </summary>
    public string? Output { get; set; }
}
