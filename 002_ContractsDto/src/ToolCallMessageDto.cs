/*
 * Converts a recorded tool call, with its optional sub-agent handoff, between the domain
 * ToolCallMessage and a wire form that also carries the model settings and token counts. The
 * domain constructor maps the call's id, name, description, parameters and response, turning each
 * parameter into a ToolParameterDto. ToToolCallMessage rebuilds a domain message from the DTO.
 * Both constructors set Type to the same literal, which lets this kind be told apart in mixed
 * message lists.
 */
using Contracts.Domain.Database.ChatMessages;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using System.Linq;

namespace Contracts.Dto;
public class ToolCallMessageDto
{
    public string Type { get; set; } = string.Empty;
    public string ModelUsed { get; set; } = string.Empty;
    public string ReasoningEffortUsed { get; set; } = string.Empty;
    public string VerbosityUsed { get; set; } = string.Empty;
    public ToolType ToolName { get; set; }
    public string? ToolDescription { get; set; }
    public string? Id { get; set; }
    public List<ToolParameterDto>? InputParameters { get; set; }
    public string? Response { get; set; }
    public SubAgentHandoffDto? SubAgentHandoff { get; set; }
    public long InputTokens { get; set; }
    public long CachedTokens { get; set; }
    public long OutputTokens { get; set; }
    public long ReasoningTokens { get; set; }

    /// <summary>
    /// The parameterless constructor still sets Type, so an instance built by a serializer keeps
    /// the literal unless the payload supplies its own Type.
    /// </summary>
    public ToolCallMessageDto()
    {
        this.Type = "ToolCallMessageDto";
    }

    /// <summary>
    /// A null model, reasoning effort or verbosity becomes an empty string. Token counts default to
    /// zero when they are not passed.
    /// </summary>
    public ToolCallMessageDto(ToolCallMessage toolCallMessage, string? modelUsed = null, string? reasoningEffort = null, string? verbosity = null, long inputTokens = 0L, long cachedTokens = 0L, long outputTokens = 0L, long reasoningTokens = 0L)
    {
        this.Type = "ToolCallMessageDto";
        this.Id = toolCallMessage.ToolCall.Id;
        this.ToolName = toolCallMessage.ToolCall.Name;
        this.ToolDescription = toolCallMessage.ToolCall.Description;
        // InputParameters on the tool call must be non-null here, because Select is called on it
        // directly.
        this.InputParameters = toolCallMessage.ToolCall.InputParameters.Select(param => new ToolParameterDto(param)).ToList();
        this.Response = toolCallMessage.ToolCall.Response;
        this.ModelUsed = modelUsed ?? string.Empty;
        this.ReasoningEffortUsed = reasoningEffort ?? string.Empty;
        this.VerbosityUsed = verbosity ?? string.Empty;
        this.SubAgentHandoff = toolCallMessage.SubAgentHandoff == null
            ? null
            : new SubAgentHandoffDto(toolCallMessage.SubAgentHandoff);
        this.InputTokens = inputTokens;
        this.CachedTokens = cachedTokens;
        this.OutputTokens = outputTokens;
        this.ReasoningTokens = reasoningTokens;
    }

    public ToolCallMessage ToToolCallMessage()
    {
        // InputParameters must be non-null at this point, because each entry is turned back with
        // ToToolParameter.
        var tool = new Tool
        {
            Name = this.ToolName,
            Id = this.Id,
            Description = this.ToolDescription,
            InputParameters = this.InputParameters.Select(dto => dto.ToToolParameter()).ToList(),
            Response = this.Response
        };
        return new ToolCallMessage
        {
            ToolCall = tool,
            SubAgentHandoff = this.SubAgentHandoff == null ? null : new SubAgentHandoff
            {
                AgentType = this.SubAgentHandoff.AgentType,
                ChildThreadId = this.SubAgentHandoff.ChildThreadId,
                DisplayName = this.SubAgentHandoff.DisplayName,
                UsesContinuousThread = this.SubAgentHandoff.UsesContinuousThread,
                ReusedContinuousThread = this.SubAgentHandoff.ReusedContinuousThread,
                HandoffInstanceId = this.SubAgentHandoff.HandoffInstanceId,
                BoundaryMessageId = this.SubAgentHandoff.BoundaryMessageId,
                CreatedAt = this.SubAgentHandoff.CreatedAt,
                CompletedAt = this.SubAgentHandoff.CompletedAt
            }
        };
    }
}
