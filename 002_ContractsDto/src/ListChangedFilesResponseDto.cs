/*
 * Returns the changed files and, when present, the config diffs.
 */
namespace Contracts.Dto;

public class ListChangedFilesResponseDto
{
    public List<ChangedFileDto> ChangedFiles { get; set; } = new();
    public List<ConfigDiffDto>? ConfigDiffs { get; set; }
}
