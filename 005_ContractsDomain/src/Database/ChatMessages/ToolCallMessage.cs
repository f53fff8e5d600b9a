/*
 * A chat message carrying one tool call and, when there is one, a sub-agent handoff.
 */
using Contracts.Domain.Logic;

namespace Contracts.Domain.Database.ChatMessages;

public class ToolCallMessage : BaseMessage
{
    public Tool ToolCall { get; set; } = new();
    public SubAgentHandoff? SubAgentHandoff { get; set; }
}
