/*
 * Asks for a full-text search for Query within the named project.
 */
namespace Contracts.Dto;

public class FullTextSearchRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
}
