/*
 * A file in a directory tree, given by its name and its relative path.
 */
namespace Contracts.Domain.Database;

public class FileEntry
{
    public string Name { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
}
