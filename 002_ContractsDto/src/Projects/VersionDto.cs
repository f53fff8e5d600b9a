/*
 * Describes a version: its id, branch name, current phase and configuration diffs, a list that
 * starts empty.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Projects;

public class VersionDto
{
    public Guid Id { get; set; }
    public string Branch { get; set; } = string.Empty;
    public VersionCurrentPhase CurrentPhase { get; set; }
    public List<ConfigDiffDto> ConfigDiffs { get; set; } = new();
}
