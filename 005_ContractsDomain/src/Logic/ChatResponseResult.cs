/*
 * Reports a chat call's outcome: the AI reply or requested tool call, any error with its type, and
 * cancellation. It also records input, output and reasoning token counts and the model, effort and
 * verbosity actually used. Those three strings default to empty, not null.
 */
using Contracts.Domain.Database.ChatMessages;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class ChatResponseResult
{
    public AIMessage? AiResponse { get; set; }
    public ToolCallMessage? ToolCallRequest { get; set; }
    public string? Error { get; set; }
    public ChatErrorType? ErrorType { get; set; }
    public bool WasCancelled { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long ReasoningTokens { get; set; }
    public string ModelUsed { get; set; } = string.Empty;
    public string ReasoningEffortUsed { get; set; } = string.Empty;
    public string VerbosityUsed { get; set; } = string.Empty;
    public string? ResponseId { get; set; }
}
