/*
 * Seven operations on a version checklist; Get is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum VersionChecklistOperation
{
    Get,
    ReplaceAll,
    Add,
    Update,
    SetDone,
    Remove,
    Reorder
}
