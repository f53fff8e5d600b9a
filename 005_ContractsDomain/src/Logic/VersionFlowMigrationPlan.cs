/*
 * Collects the result of planning a migration. It holds up to three update plans, a separate
 * test-database task, blockers and warnings, and the plans for each environment. Blockers decide
 * CanCommit and OnlyTemporaryBlockers. TaskCountAfter and Updates() read the three update slots in
 * a fixed order and skip those that are null.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public sealed class VersionFlowMigrationPlan
{
    public LanguagePreference Language { get; set; }
    /// <summary>
    /// Defaults to BuildItYourself when not set.
    /// </summary>
    public VersionFlowBuildPath BuildPath { get; set; } = VersionFlowBuildPath.BuildItYourself;
    public string? LiveReferenceEnvironmentName { get; set; }
    public MigrationLiveReferenceSource LiveSource { get; set; }
    public Guid? LastLiveTaskId { get; set; }
    /// <summary>
    /// Blockers, Warnings and Environments have only getters, so callers add items but cannot
    /// replace the lists.
    /// </summary>
    public List<VersionFlowMigrationIssue> Blockers { get; } = new();
    public List<VersionFlowMigrationIssue> Warnings { get; } = new();
    public VersionFlowMigrationUpdatePlan? Version1 { get; set; }
    public VersionFlowMigrationUpdatePlan? Version2 { get; set; }
    public VersionFlowMigrationUpdatePlan? Continuing { get; set; }
    public VersionFlowMigrationTaskPlan? TestDatabaseTask { get; set; }
    public int TaskCountBefore { get; set; }
    /// <summary>
    /// Computed on each read. Null slots count as zero, and TestDatabaseTask is not included. For
    /// example, 3 tasks in Version1, a null Version2 and 2 in Continuing give 5.
    /// </summary>
    public int TaskCountAfter => (Version1?.Tasks.Count ?? 0)
        + (Version2?.Tasks.Count ?? 0)
        + (Continuing?.Tasks.Count ?? 0);
    public bool KeepCurrentLook { get; set; }
    public DateTime? HireRequestedAtUtc { get; set; }
    public List<VersionFlowMigrationEnvironmentPlan> Environments { get; } = new();

    /// <summary>
    /// True when every blocker's code is in <see cref="VersionFlowMigrationIssueCodes.IsTemporary"/>.
    /// </summary>
    public bool OnlyTemporaryBlockers =>
        Blockers.Count > 0 && Blockers.All(b => VersionFlowMigrationIssueCodes.IsTemporary(b.Code));

    /// <summary>
    /// True only when there are no blockers at all. OnlyTemporaryBlockers is false when the list is
    /// empty, so the two are never both true.
    /// </summary>
    public bool CanCommit => Blockers.Count == 0;

    /// Version 1, Version 2, and Continuing in order, skipping
    /// the ones that are not set.
    public IEnumerable<VersionFlowMigrationUpdatePlan> Updates()
    {
        // Uses yield, so the slots are read each time the result is enumerated, not when Updates()
        // is called.
        if (Version1 is not null) yield return Version1;
        if (Version2 is not null) yield return Version2;
        if (Continuing is not null) yield return Continuing;
    }
}
