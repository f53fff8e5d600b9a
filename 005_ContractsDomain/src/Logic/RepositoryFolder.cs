/*
 * Recursive folder node whose nullable files and nested subfolders form a repository tree.
 */
namespace Contracts.Domain.Logic;

public class RepositoryFolder
{
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public IList<RepositoryFile>? Files { get; set; }
    public IList<RepositoryFolder>? Subdirectories { get; set; }
}
