/*
 * Asks to add a system message with the given Content to thread ThreadId.
 */
namespace Contracts.Dto.Chat;

public class AddSystemMessageToThreadRequestDto
{
    public string ThreadId { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
