/*
 * Input for a find tool: a query, optionally scoped to one file path.
 */
namespace Contracts.Domain.Logic;

public class FindToolRequest
{
    public string Query { get; set; } = string.Empty;
    public string? FilePath { get; set; }
}
