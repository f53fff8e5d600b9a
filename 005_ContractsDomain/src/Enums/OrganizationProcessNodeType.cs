/*
 * Node types in an organization process: start, action, decision and end.
 */
namespace Contracts.Domain.Enums;

public enum OrganizationProcessNodeType
{
    Start,
    Action,
    Decision,
    End
}
