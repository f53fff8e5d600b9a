/*
 * Read-only wire form of a system message. Both constructors set Type to the same literal, so
 * deserialized JSON cannot change it; only Content varies.
 */
using Contracts.Domain.Database.ChatMessages;
using System.Text.Json.Serialization;

namespace Contracts.Dto;
public class SystemMessageDto
{
    public string Type { get; }
    public string Content { get; }

    [JsonConstructor]
    public SystemMessageDto(string content)
    {
        this.Type = "SystemMessageDto";
        this.Content = content;
    }

    public SystemMessageDto(SystemMessage message)
    {
        this.Type = "SystemMessageDto";
        this.Content = message.Content;
    }
}
