/*
 * Returns file diffs, in a list that starts empty, and nullable config diffs.
 */
namespace Contracts.Dto;

public class GetDiffsResponseDto
{
    public List<FileDiffDto> FileDiffs { get; set; } = new();
    public List<ConfigDiffDto>? ConfigDiffs { get; set; }
}
