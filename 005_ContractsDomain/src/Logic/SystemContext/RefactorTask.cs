/*
 * Marks a planning task as refactoring work by fixing its TaskType to Refactor.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class RefactorTask : PlanningTaskBase
{
    public override TaskType TaskType => TaskType.Refactor;
}
