/*
 * May hold an AI message, a requested tool call, or an error with its type, plus a cancellation
 * flag and a response id.
 */
using Contracts.Domain.Database.ChatMessages;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class AgentResult
{
    public AIMessage? AiMessage { get; set; }
    public ToolCallMessage? ToolCall { get; set; }
    public string? Error { get; set; }
    public ChatErrorType? ErrorType { get; set; }
    public bool WasCancelled { get; set; }

    public string? ResponseId { get; set; }
}
