/*
 * Request setting a project version's device platform posture to one ProjectDevicePlatformPosture
 * value.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Versions;

public class UpdateVersionDevicePlatformPostureRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid VersionId { get; set; }
    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; }
}
