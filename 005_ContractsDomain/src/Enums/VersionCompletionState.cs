/*
 * Version completion states; a zero or unset value reads as Active.
 */
namespace Contracts.Domain.Enums;

public enum VersionCompletionState
{
    Active,
    Completed,
    Discarded
}
