/*
 * Three sources for a migration live reference; NoSplit is the default.
 */
namespace Contracts.Domain.Enums;

public enum MigrationLiveReferenceSource
{
    NoSplit,
    Commit,
    DeployedTask
}
