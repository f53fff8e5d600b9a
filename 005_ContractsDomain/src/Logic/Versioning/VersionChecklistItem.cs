/*
 * Holds one checklist line with a generated Id and a done flag.
 */
namespace Contracts.Domain.Logic.Versioning;

public class VersionChecklistItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = string.Empty;
    public bool IsDone { get; set; }
}
