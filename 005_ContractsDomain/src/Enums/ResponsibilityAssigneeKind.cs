/*
 * Responsibility assignee kinds; None is the zero default value.
 */
namespace Contracts.Domain.Enums;

public enum ResponsibilityAssigneeKind
{
    None,
    InternalTeamBucket,
    ZensaVexUser
}
