/*
 * Minimal file record: name, path and content, all optional.
 */
namespace Contracts.Domain.Logic;

public class SimpleFile
{
    public string? Name { get; set; }
    public string? Path { get; set; }
    public string? Content { get; set; }
}
