/*
 * Seven organization context section types; About is the zero default.
 */
namespace Contracts.Domain.Enums;

public enum OrganizationContextSectionType
{
    About,
    GetWork,
    DoWork,
    GetPaid,
    PeopleAndRoles,
    BusinessConcepts,
    Systems
}
