/*
 * Asks for a change to one file in a named project, given as full content or as an optional
 * unified diff, and optionally run as a dry run.
 */
namespace Contracts.Dto
{
    public class UpdateFileRequestDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string RelativeFilePath { get; set; } = string.Empty;
        public string NewContent { get; set; } = string.Empty;
        public string? UnifiedDiff { get; set; }
        public bool DryRun { get; set; }
        public string? UserEditedContent { get; set; }
    }
}
