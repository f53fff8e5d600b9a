/*
 * A chat thread: its history id, its agent type and a list of message objects of any type.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;
public class ThreadDto
{
    public string ChatHistoryId { get; set; }
    public AgentType AgentType { get; set; }
    public List<object> Messages { get; set; }
}
