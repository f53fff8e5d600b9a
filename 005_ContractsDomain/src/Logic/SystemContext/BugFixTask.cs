/*
 * Marks a planning task as bug-fix work by fixing its TaskType to BugFix.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class BugFixTask : PlanningTaskBase
{
    public override TaskType TaskType => TaskType.BugFix;
}
