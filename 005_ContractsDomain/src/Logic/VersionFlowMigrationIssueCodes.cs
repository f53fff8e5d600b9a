/*
 * Defines the string codes used for migration blockers and warnings, and checks which codes are
 * temporary. IsTemporary returns true for exactly four codes: UpdateFirst, EnvironmentBusy,
 * DeployInProgress and HistoryUnavailable. The check uses exact, case-sensitive string equality,
 * so "updatefirst", any unknown code and null all return false without throwing.
 */
namespace Contracts.Domain.Logic;

public static class VersionFlowMigrationIssueCodes
{
    /// <summary>
    /// Each value equals its constant's name, so stored codes can be matched to these constants as
    /// plain text.
    /// </summary>
    public const string UpdateFirst = "UpdateFirst";
    public const string AlreadyOnUpdates = "AlreadyOnUpdates";
    public const string HasUpdates = "HasUpdates";
    public const string EnvironmentBusy = "EnvironmentBusy";
    public const string SetupIncomplete = "SetupIncomplete";
    public const string DeployInProgress = "DeployInProgress";
    public const string DuplicateTasks = "DuplicateTasks";
    public const string DependencyCycle = "DependencyCycle";
    public const string MergeBlockedWithoutBranch = "MergeBlockedWithoutBranch";
    public const string TooManyEnvironments = "TooManyEnvironments";
    public const string OldSupabaseKeys = "OldSupabaseKeys";
    public const string OthersInProgress = "OthersInProgress";
    public const string TasksWithoutCommits = "TasksWithoutCommits";
    public const string PlacedByFinishDate = "PlacedByFinishDate";
    public const string StaleDeploy = "StaleDeploy";
    public const string HistoryUnavailable = "HistoryUnavailable";

    /// <summary>
    /// True for the blockers that are temporary.
    /// </summary>
    public static bool IsTemporary(string code) =>
        code == UpdateFirst
        || code == EnvironmentBusy
        || code == DeployInProgress
        || code == HistoryUnavailable;
}
