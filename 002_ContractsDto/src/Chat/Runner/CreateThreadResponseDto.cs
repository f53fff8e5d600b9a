/*
 * Returns the new thread's id with a success flag, an optional message and whether tokens ran out.
 */
namespace Contracts.Dto.Chat.Runner;

public class CreateThreadResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public string ThreadId { get; set; } = string.Empty;
    public bool IsOutOfTokens { get; set; }
}
