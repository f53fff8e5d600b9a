/*
 * Result of a references lookup: success, text output, code blocks, and whether and why output was
 * truncated.
 */
namespace Contracts.Dto.SemanticNavigation;

public class GetReferencesResponseDto
{
    public bool Success { get; set; }
    public string? OutputText { get; set; }
    public List<SemanticCodeBlockDto> Blocks { get; set; } = new();
    public bool IsTruncated { get; set; }
    public string? TruncationReason { get; set; }
}
