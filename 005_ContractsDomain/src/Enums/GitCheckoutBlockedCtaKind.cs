namespace Contracts.Domain.Enums;

/// <summary>
/// The action to offer when a blocked checkout keeps main from being checked out.
/// </summary>
public enum GitCheckoutBlockedCtaKind
{
    TaskRun,
    OpenRelatedTaskKeepSubmitting,
    TakeMyConflictedWork
}
