/*
 * Device platform posture of a project: mobile, desktop, or both.
 */
namespace Contracts.Domain.Enums;

public enum ProjectDevicePlatformPosture
{
    Mobile,
    Desktop,
    Both
}
