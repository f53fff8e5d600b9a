/*
 * Four task types; Development is the zero default value.
 */
namespace Contracts.Domain.Enums;

public enum TaskType
{
    Development,
    BugFix,
    Refactor,
    Ui
}
