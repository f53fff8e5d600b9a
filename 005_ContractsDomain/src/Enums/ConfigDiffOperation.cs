/*
 * Added, Modified, Removed and Remove are extra names for the three base operations.
 */
namespace Contracts.Domain.Enums;

public enum ConfigDiffOperation
{
    Add,
    Update,
    Delete,
    Added = Add,
    Modified = Update,
    Removed = Delete,
    Remove = Delete
}
