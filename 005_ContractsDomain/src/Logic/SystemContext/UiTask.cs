/*
 * Marks a planning task as UI work by fixing its TaskType to Ui.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic.SystemContext;

public class UiTask : PlanningTaskBase
{
    public override TaskType TaskType => TaskType.Ui;
}
