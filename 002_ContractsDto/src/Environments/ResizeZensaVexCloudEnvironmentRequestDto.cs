using System;
using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

/// <summary>
/// Request to change the runtime tier of an existing ZensaVex Cloud
/// environment.
/// </summary>
public class ResizeZensaVexCloudEnvironmentRequestDto
{
    /// <summary>
    /// TargetTier is not nullable, so an omitted value deserializes to the enum's default member.
    /// </summary>
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;

    /// <summary>
    /// The desired target tier.
    /// </summary>
    public ZensaVexCloudTier TargetTier { get; set; }
}
