/*
 * Named group of file diffs; the file list starts empty.
 */
namespace Contracts.Dto.Tasks;

public class FileDiffGroupDto
{
    public string GroupName { get; set; } = string.Empty;
    public List<FileDiffDto> Files { get; set; } = new();
}
