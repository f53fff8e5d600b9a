/*
 * Task queue returned as one Markdown string, empty by default.
 */
namespace Contracts.Dto.Tasks;

public class GetTaskQueueResponseDto
{
    public string Markdown { get; set; } = string.Empty;
}
