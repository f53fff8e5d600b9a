/*
 * Has no members, so only the zero default exists without a cast.
 */
namespace Contracts.Domain.Enums;

public enum DesignBriefDensityStyleType
{
}
