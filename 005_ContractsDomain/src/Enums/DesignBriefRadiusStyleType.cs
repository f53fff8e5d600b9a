/*
 * An empty enum; only its default value of zero needs no cast.
 */
namespace Contracts.Domain.Enums;

public enum DesignBriefRadiusStyleType
{
}
