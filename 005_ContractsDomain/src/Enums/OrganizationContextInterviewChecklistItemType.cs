/*
 * Checklist item types for an organization context interview; About is the default.
 */
namespace Contracts.Domain.Enums;

public enum OrganizationContextInterviewChecklistItemType
{
    About,
    GetWork,
    DoWork,
    GetPaid,
    Review
}
