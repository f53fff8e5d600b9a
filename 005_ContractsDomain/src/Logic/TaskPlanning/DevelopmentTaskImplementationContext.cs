/*
 * Carries what is needed to implement a development task: an optional semantic model, the current
 * phase and the message history.
 */
using Contracts.Domain.Database.ChatMessages;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.SemanticModel;

namespace Contracts.Domain.Logic.TaskPlanning;

public class DevelopmentTaskImplementationContext
{
    public SemanticArchitectureModel? SemanticModel { get; set; }
    public ImplementationPhase CurrentPhase { get; set; }
    /// <summary>
    /// Starts empty, so new messages can be added without a null check.
    /// </summary>
    public List<BaseMessage> ConversationHistory { get; set; } = new();
}
