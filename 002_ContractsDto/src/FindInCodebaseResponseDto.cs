/*
 * Returns the matching lines of one search and an optional message.
 */
namespace Contracts.Dto;

public class FindInCodebaseResponseDto
{
    public List<FindInCodebaseResultDto> Results { get; set; } = new();
    public string? Message { get; set; }
}
