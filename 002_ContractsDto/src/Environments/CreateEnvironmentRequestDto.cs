using Contracts.Domain.Enums;

namespace Contracts.Dto.Environments;

/// <summary>
/// Asks for a new environment on a project. Role is required in version flow; the tier applies
/// to ZensaVex Cloud hosting only, and null lets the server choose.
/// </summary>
public class CreateEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public EnvironmentRole? Role { get; set; }
    public string? Description { get; set; }
    public ZensaVexCloudTier? ZensaVexCloudTier { get; set; }
}
