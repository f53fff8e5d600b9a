/*
 * Version flow migration state, either Draft or Committed; Draft is default.
 */
namespace Contracts.Domain.Enums;

public enum VersionFlowMigrationState
{
    Draft,
    Committed
}
