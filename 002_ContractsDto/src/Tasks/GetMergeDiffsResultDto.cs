/*
 * Holds the file diffs for a merge; the list starts empty.
 */
namespace Contracts.Dto.Tasks;

public class GetMergeDiffsResultDto
{
    public List<FileDiffDto> FileDiffs { get; set; } = new();
}
