/*
 * Three item types that a task planning stream can carry.
 */
namespace Contracts.Domain.Enums;

public enum TaskPlanningStreamingItemType
{
    TaskListUpdate,
    NewTask,
    ClarificationQuestion
}
