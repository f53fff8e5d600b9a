/*
 * Groups find requests under one ProjectName, though each inner request has its own too.
 */
namespace Contracts.Dto;

public class FindInCodebaseBatchRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public List<FindInCodebaseRequestDto> Requests { get; set; } = new();
}
