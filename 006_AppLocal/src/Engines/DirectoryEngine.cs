using Contracts.Domain.Database;
using Contracts.Domain.Enums;

namespace App.Local.Engines;

/// <summary>
/// Reads a folder of a project into a DirectoryNode tree. Each node carries its content twice: as
/// Subdirectories/Files, and as Children (folders first, then files, each sorted by name) for
/// readers that walk one list. File paths are relative to the project root, with '/'.
/// </summary>
public class DirectoryEngine
{
    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", "bin", "obj"
    };

    public DirectoryNode ParseDirectory(string dir, string projectRoot)
    {
        var node = new DirectoryNode
        {
            Name = Path.GetFileName(Path.TrimEndingDirectorySeparator(dir)),
            Type = NodeType.Directory
        };

        if (!Directory.Exists(dir))
            return node;

        foreach (var subDir in Directory.EnumerateDirectories(dir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            if (SkippedDirectories.Contains(Path.GetFileName(subDir)))
                continue;
            // Symbolic links to folders are listed but not followed, so a link cycle cannot recurse forever.
            if (new DirectoryInfo(subDir).LinkTarget is not null)
            {
                var link = new DirectoryNode { Name = Path.GetFileName(subDir), Type = NodeType.Directory };
                node.Subdirectories.Add(link);
                node.Children.Add(link);
                continue;
            }

            var child = ParseDirectory(subDir, projectRoot);
            node.Subdirectories.Add(child);
            node.Children.Add(child);
        }

        foreach (var file in Directory.EnumerateFiles(dir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase))
        {
            var name = Path.GetFileName(file);
            var relativePath = Path.GetRelativePath(projectRoot, file).Replace('\\', '/');
            node.Files.Add(new FileEntry { Name = name, RelativePath = relativePath });
            node.Children.Add(new DirectoryNode { Name = name, Type = ClassifyFile(relativePath) });
        }

        return node;
    }

    /// <summary>
    /// NodeType has no plain "file" member, so a file node gets the layer its name or folder
    /// suggests; anything else counts as a utility.
    /// </summary>
    private static NodeType ClassifyFile(string relativePath)
    {
        var lower = "/" + relativePath.ToLowerInvariant();
        var name = Path.GetFileNameWithoutExtension(lower);
        if (name.EndsWith("manager")) return NodeType.Manager;
        if (name.EndsWith("engine")) return NodeType.Engine;
        if (name.EndsWith("accessor")) return NodeType.Accessor;
        if (lower.Contains("/views/")) return NodeType.View;
        if (lower.Contains("/stores/")) return NodeType.Store;
        if (lower.Contains("/components/")) return NodeType.Component;
        return NodeType.Utility;
    }
}
