/*
 * Result of a version system context read: the Scope string, a SystemContextDto created non-null,
 * and Markdown text.
 */
using Contracts.Dto.CoreContext;

namespace Contracts.Dto.Versions;

public class VersionSystemContextReadResultDto
{
    public string Scope { get; set; } = string.Empty;
    public SystemContextDto SystemContext { get; set; } = new();
    public string FormattedMarkdown { get; set; } = string.Empty;
}
