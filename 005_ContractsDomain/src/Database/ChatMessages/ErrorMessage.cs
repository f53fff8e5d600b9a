/*
 * A chat message reporting an error: an id, a timestamp, text content and an error code string.
 */
namespace Contracts.Domain.Database.ChatMessages;

public class ErrorMessage : BaseMessage
{
    public Guid Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Content { get; set; } = string.Empty;
    public string ErrorCode { get; set; } = string.Empty;
}
