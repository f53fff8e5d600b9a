namespace Contracts.Domain.Enums;

/// <summary>
/// Types of semantic nodes in the codebase.
/// </summary>
public enum NodeType
{
    /// <summary>
    /// Members are numbered by position, so inserting one shifts later numbers.
    /// </summary>
    View,
    Store,
    Manager,
    Engine,
    Accessor,
    Utility,
    Component,
    Directory
}
