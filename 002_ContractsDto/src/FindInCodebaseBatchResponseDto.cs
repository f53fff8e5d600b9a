/*
 * Holds the list of find responses for a batch; it starts empty.
 */
namespace Contracts.Dto;

public class FindInCodebaseBatchResponseDto
{
    public List<FindInCodebaseResponseDto> Results { get; set; } = new();
}
