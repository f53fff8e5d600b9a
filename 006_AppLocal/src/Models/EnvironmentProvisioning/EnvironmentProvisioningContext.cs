/*
 * Groups user ID, request, provisioning info, project and environment; each required init-only
 * property must be set at creation and cannot be reassigned later.
 */
using Contracts.Dto;
using Contracts.Dto.Environments;

namespace App.Local.Models.EnvironmentProvisioning;

public sealed class EnvironmentProvisioningContext
{
    public required Guid UserId { get; init; }
    public required CreateEnvironmentRequestDto Request { get; init; }
    public required ProjectProvisioningInfoDto ProvisioningInfo { get; init; }
    public required ProjectFullDto Project { get; init; }
    public required ProjectEnvironmentDto Environment { get; init; }
}
