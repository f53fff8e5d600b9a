/*
 * Stores a captured diff against a baseline commit, with the changed file paths and the capture
 * time.
 */
namespace Contracts.Domain.Logic.Versioning;

public class PrototypePatchArtifact
{
    public string BaselineCommit { get; set; } = string.Empty;
    public string UnifiedDiff { get; set; } = string.Empty;
    public List<string> ChangedFiles { get; set; } = new();
    /// <summary>
    /// Defaults to the UTC time when the object is constructed.
    /// </summary>
    public DateTime CapturedAtUtc { get; set; } = DateTime.UtcNow;
}
