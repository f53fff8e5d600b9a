/*
 * One named file in a repository outline; Name defaults to null, so set it before use.
 */
namespace Contracts.Domain.Logic;

public class RepositoryFile
{
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
}
