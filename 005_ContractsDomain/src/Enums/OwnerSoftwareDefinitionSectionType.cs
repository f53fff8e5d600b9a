/*
 * Four owner software definition section types; Overview is the default.
 */
namespace Contracts.Domain.Enums;

public enum OwnerSoftwareDefinitionSectionType
{
    Overview,
    Workflows,
    UserTypes,
    Definitions
}
