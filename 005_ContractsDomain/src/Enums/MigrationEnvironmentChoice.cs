/*
 * Four migration environment choices; MainTest is the zero default value.
 */
namespace Contracts.Domain.Enums;

public enum MigrationEnvironmentChoice
{
    MainTest,
    TestCopy,
    LiveCopy,
    Unused,
}
