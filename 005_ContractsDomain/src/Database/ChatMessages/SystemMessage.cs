/*
 * A chat message that adds one field to BaseMessage: its text Content, which starts empty.
 */
namespace Contracts.Domain.Database.ChatMessages;

public class SystemMessage : BaseMessage
{
    public string Content { get; set; } = string.Empty;
}
