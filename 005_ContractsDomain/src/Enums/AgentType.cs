/*
 * CodingAgent is another name for Coding; both have the value zero.
 */
namespace Contracts.Domain.Enums;

public enum AgentType
{
    Coding,
    Salesman,
    CodingAgent = Coding
}
