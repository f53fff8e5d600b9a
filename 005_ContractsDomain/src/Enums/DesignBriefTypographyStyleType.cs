/*
 * An enum without members, so its only uncast value is zero.
 */
namespace Contracts.Domain.Enums;

public enum DesignBriefTypographyStyleType
{
}
