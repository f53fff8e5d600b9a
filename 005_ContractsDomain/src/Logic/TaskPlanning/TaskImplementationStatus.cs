/*
 * Five implementation states for a planned task; NotStarted is the default.
 */
namespace Contracts.Domain.Logic.TaskPlanning;

public enum TaskImplementationStatus
{
    NotStarted,
    InProgress,
    ClarificationRequested,
    Completed,
    Error
}
