/*
 * Result of a file update. ChangedFiles has no setter, so callers add to the existing list.
 */
namespace Contracts.Dto
{
    public class UpdateFileResponseDto
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public bool DryRun { get; set; }
        public List<string> ChangedFiles { get; } = new();
        public string? PreviewContent { get; set; }
    }
}
