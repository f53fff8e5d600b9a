/*
 * Request identifying a project, version and thread by Guid, with closing-summary and
 * suggested-next-step Markdown that both default to empty strings.
 */
namespace Contracts.Dto.Versions;

public class FinishVersionRequirementsCoordinatorRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public Guid ThreadId { get; set; }
    public string ClosingSummaryMarkdown { get; set; } = string.Empty;
    public string SuggestedNextStepMarkdown { get; set; } = string.Empty;
}
