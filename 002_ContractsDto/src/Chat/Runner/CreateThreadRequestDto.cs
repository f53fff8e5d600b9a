/*
 * Asks for a new chat thread for a project and agent type, optionally tied to a task.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Chat.Runner;

public class CreateThreadRequestDto
{
    public Guid ProjectId { get; set; }
    public AgentType AgentType { get; set; }
    public Guid? TaskId { get; set; }
}
