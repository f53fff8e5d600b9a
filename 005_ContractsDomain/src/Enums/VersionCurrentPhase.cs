/*
 * Version phases; ImplementationPhase is an alias with the same underlying value as
 * ImplementTasks.
 */
namespace Contracts.Domain.Enums;

public enum VersionCurrentPhase
{
    PlanFeatures,
    Mockups,
    PlanTasks,
    ImplementTasks,
    Deploy,
    IntakeActive,
    WaitingForIntakeCompleteness,
    ImplementationPhase = ImplementTasks
}
