/*
 * Result of a call-stack read: success, an informational message and a separate error message,
 * code blocks, and whether and why output was truncated.
 */
namespace Contracts.Dto.SemanticNavigation;

public class ReadCallStackResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string? ErrorMessage { get; set; }
    public List<SemanticCodeBlockDto> Blocks { get; set; } = new();
    public bool IsTruncated { get; set; }
    public string? TruncationReason { get; set; }
}
