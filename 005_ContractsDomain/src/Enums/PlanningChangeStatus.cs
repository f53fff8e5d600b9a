/*
 * Planning change statuses; a zero or unset value reads as Pending.
 */
namespace Contracts.Domain.Enums;

public enum PlanningChangeStatus
{
    Pending,
    Saved,
    Failed,
    Skipped
}
