/*
 * Describes a suggested next step: a label, an optional description, an action string and optional
 * string arguments.
 */
namespace Contracts.Dto.BuildAndRun;

public class NextStepDto
{
    public string Label { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Action { get; set; } = string.Empty;
    public Dictionary<string, string>? Args { get; set; }
}
