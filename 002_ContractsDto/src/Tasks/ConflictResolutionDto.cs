/*
 * One resolved merge conflict: a file path and its resolved content.
 */
namespace Contracts.Dto.Tasks;

public class ConflictResolutionDto
{
    public string FilePath { get; set; } = string.Empty;
    public string ResolvedContent { get; set; } = string.Empty;
}
