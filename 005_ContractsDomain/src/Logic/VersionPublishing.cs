using Contracts.Domain.Database;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public static class VersionPublishing
{
    /// <summary>
    /// True when the latest completed version finished its deploy phase with
    /// work but the development environment has not deployed it yet.
    /// Read-only: it never creates or advances a version.
    /// </summary>
    public static bool IsAwaitingDevelopmentPublish(
        ProjectVersion? activeVersion,
        ProjectVersion? latestCompletedVersion,
        ApplicationEnvironment? development)
    {
        // Any open version, missing or unfinished latest version, a phase other than Deploy, or a
        // version finished without work means nothing waits for publishing.
        if (activeVersion is not null
            || latestCompletedVersion is null
            || latestCompletedVersion.CompletionState != VersionCompletionState.Completed
            || latestCompletedVersion.CurrentPhase != VersionCurrentPhase.Deploy
            || latestCompletedVersion.CompletedWithoutWork)
        {
            return false;
        }

        // A missing development environment counts as not awaiting, not as awaiting.
        return development is not null
               && development.DeployedVersionId != latestCompletedVersion.Id;
    }
}
