/*
 * Marks a planning task as development work by fixing its TaskType to Development.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class DevelopmentTask : PlanningTaskBase
{
    public override TaskType TaskType => TaskType.Development;
}
