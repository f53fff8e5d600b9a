/*
 * Returns a thread id, a success flag, an optional message and an out-of-tokens flag.
 */
namespace Contracts.Dto;

public class InitiateChatResponseDto
{
    public bool Success { get; set; }
    public string ThreadId { get; set; } = string.Empty;
    public string? Message { get; set; }
    public bool IsOutOfTokens { get; set; }
}
