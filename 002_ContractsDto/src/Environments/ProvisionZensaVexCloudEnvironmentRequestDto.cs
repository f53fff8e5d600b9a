using System;
using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

/// <summary>
/// Request to provision a ZensaVex Cloud subdomain environment.
/// </summary>
public class ProvisionZensaVexCloudEnvironmentRequestDto
{
    /// <summary>
    /// Optional operation correlation id.
    /// </summary>
    public Guid? ProvisioningOperationId { get; set; }

    /// <summary>
    /// ProjectId and EnvironmentName identify where the subdomain is provisioned.
    /// </summary>
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;

    /// <summary>
    /// Desired runtime tier for a new ZensaVex Cloud deployment. When
    /// <c>null</c>, the server chooses the tier.
    /// </summary>
    public ZensaVexCloudTier? Tier { get; set; }
}
