/*
 * A chat message from the AI: an id, a timestamp, text content and attachment strings, a list that
 * starts empty.
 */
namespace Contracts.Domain.Database.ChatMessages;

public class AIMessage : BaseMessage
{
    public Guid Id { get; set; }
    public DateTime Timestamp { get; set; }
    public string Content { get; set; } = string.Empty;
    public List<string> Attachments { get; set; } = new();
}
