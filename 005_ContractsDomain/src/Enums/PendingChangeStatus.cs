namespace Contracts.Domain.Enums;

/// <summary>
/// Represents the status of a pending change in the working tree.
/// </summary>
public enum PendingChangeStatus
{
    /// <summary>
    /// No pending changes.
    /// </summary>
    None,
    
    /// <summary>
    /// File or directory has been added.
    /// </summary>
    Added,
    
    /// <summary>
    /// File or directory has been updated/modified.
    /// </summary>
    Updated,
    
    /// <summary>
    /// File or directory has been deleted.
    /// </summary>
    Deleted
}
