using Contracts.Domain.Enums;
using Contracts.Dto.Projects;

namespace Contracts.Dto.Versions;

/// <summary>
/// Summary of a project's version flow for the home screen, including which version is active,
/// which is latest done, and what is deployed.
/// </summary>
public class VersionProjectHomeDto
{
    public bool InitialPlanningComplete { get; set; }
    public bool IsDesignBriefComplete { get; set; }
    public bool HasAnyVersion { get; set; }
    public bool CanBeginNextVersion { get; set; }
    /// <summary>
    /// Number the next version will take when it is begun.
    /// </summary>
    public int NextVersionNumber { get; set; }
    public VersionFlowBuildPath BuildPath { get; set; }
    public VersionDto? ActiveVersion { get; set; }
    /// <summary>The environment the current control flow is about; empty when the version has exactly one environment.</summary>
    public string? DevelopmentEnvironmentName { get; set; }
    /// <summary>
    /// Read with DevelopmentEnvironmentName, which is empty when only one environment exists.
    /// </summary>
    public bool RequiresDevelopmentEnvironmentSetup { get; set; }
    public bool IsDevelopmentEnvironmentSetupComplete { get; set; }
    public VersionQuoteDto? ActiveVersionQuote { get; set; }
    /// <summary>
    /// Null when no build-it-for-me request has been made.
    /// </summary>
    public DateTime? BuildItForMeRequestedAtUtc { get; set; }
    public VersionDto? LatestCompletedVersion { get; set; }
    public VersionQuoteDto? LatestCompletedVersionQuote { get; set; }
    /// <summary>The version currently deployed to Development; null before any Development build exists.</summary>
    public Guid? DevelopmentDeployedVersionId { get; set; }
    /// <summary>A finished version was just built (including recent redeploys). Development publish prompts/actions for it stay open even when <see cref="LatestCompletedVersion"/> is awaiting promotion to the next version.</summary>
    public bool LatestCompletedVersionAwaitingPublish { get; set; }
    /// <summary>
    /// Past and current versions for the history list.
    /// </summary>
    public List<VersionHistoryItemDto> VersionHistory { get; set; } = new();
}

/// <summary>
/// CompletionState and CurrentPhase describe where that version stands.
/// </summary>
public class VersionHistoryItemDto
{
    public Guid Id { get; set; }
    public int VersionNumber { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public VersionCompletionState CompletionState { get; set; }
    public VersionCurrentPhase CurrentPhase { get; set; }
}
