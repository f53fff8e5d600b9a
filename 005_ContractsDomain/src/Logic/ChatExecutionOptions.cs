/*
 * Chat call settings fixed at initialization; reasoning effort defaults to "medium", and the other
 * options start off or null.
 */
namespace Contracts.Domain.Logic;

public sealed class ChatExecutionOptions
{
    public string? ModelOverride { get; init; }
    public string ReasoningEffort { get; init; } = "medium";
    public bool ToolCallsOnly { get; init; }
    public string? Verbosity { get; init; }
    public bool EnableWebSearch { get; init; }
}
