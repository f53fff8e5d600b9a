using System;

namespace Contracts.Dto.Environments;

/// <summary>
/// Request to tear down a ZensaVex Cloud project environment.
/// </summary>
public class DestroyZensaVexCloudEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
