/*
 * Returns full-text hits in the same per-line result shape that find uses.
 */
namespace Contracts.Dto;

public class FullTextSearchResponseDto
{
    public List<FindInCodebaseResultDto> Results { get; set; } = new();
}
