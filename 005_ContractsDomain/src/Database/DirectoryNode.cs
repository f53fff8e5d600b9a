/*
 * A directory tree node with its name, node type, nested nodes in both Children and
 * Subdirectories, and its files; every list starts empty, never null.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Database;

public class DirectoryNode
{
    public string Name { get; set; } = string.Empty;
    public NodeType Type { get; set; }
    public List<DirectoryNode> Children { get; set; } = new();
    public List<DirectoryNode> Subdirectories { get; set; } = new();
    public List<FileEntry> Files { get; set; } = new();
}
