/*
 * Four kinds of migration update; an unset value reads as Finished.
 */
namespace Contracts.Domain.Enums;

public enum MigrationUpdateKind
{
    Finished,
    InProgress,
    TestDatabase,
    Planned
}
