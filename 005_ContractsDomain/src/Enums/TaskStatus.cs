/*
 * Task statuses; InDevelopment and Completed share the values of InProgress and Complete.
 */
namespace Contracts.Domain.Enums;

public enum TaskStatus
{
    Planned,
    InProgress,
    MergeBlocked,
    Complete,
    InReview,
    NeedsChanges,
    Draft,
    InDevelopment = InProgress,
    Completed = Complete
}
