/*
 * Bundles what a version-flow migration check reads: project, data context, existing versions,
 * main's commits and head, missing commits and the open hire request time. The defaults make an
 * unset fact look like an empty history that is still available, with the current time taken at
 * construction.
 */
using Contracts.Domain.Database;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

/// <summary>Live configuration governing <c>main</c>, facts proved by that same pinned commit, and the migration time.</summary>
public sealed class VersionFlowMigrationFacts
{
    public required Project Project { get; init; }
    public required Database.SystemContext Context { get; init; }
    public IReadOnlyList<ProjectVersion> ExistingVersions { get; init; } = [];
    public Guid? CallerUserId { get; init; }
    public IReadOnlyList<string> MainCommits { get; init; } = [];
    public string MainHeadSha { get; init; } = string.Empty;
    /// <summary>
    /// Compares case-insensitively, so a commit SHA matches whatever its letter case.
    /// </summary>
    public IReadOnlySet<string> MissingCommits { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public bool MainHistoryAvailable { get; init; } = true;
    public DateTime NowUtc { get; init; } = DateTime.UtcNow;
    public DateTime? OpenHireRequestCreatedAtUtc { get; init; }
    public LanguagePreference Language { get; init; }
}

/// <summary>
/// Pairs a code with a readable message for one migration finding.
/// </summary>
public sealed record VersionFlowMigrationIssue(string Code, string Message);
