/*
 * Holds the same optional project and task ids as the diffs request, plus a list of file paths.
 */
namespace Contracts.Dto;

public class GetFileDiffsRequestDto
{
    public string? ProjectName { get; set; }
    public Guid? ProjectId { get; set; }
    public Guid? TaskId { get; set; }
    public List<string> FilePaths { get; set; } = new();
}
