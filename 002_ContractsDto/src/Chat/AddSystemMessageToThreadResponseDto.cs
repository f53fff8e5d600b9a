/*
 * Reports whether adding the system message worked, with an optional error message.
 */
namespace Contracts.Dto.Chat;

public class AddSystemMessageToThreadResponseDto
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
