/*
 * Holds the files a search resolved to, with an optional message alongside them.
 */
namespace Contracts.Domain.Logic;

public class FileSearchResolution
{
    public List<string> Files { get; set; } = [];
    public string? Message { get; set; }
}
