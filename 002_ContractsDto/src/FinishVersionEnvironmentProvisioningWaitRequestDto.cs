namespace Contracts.Dto;

/// <summary>
/// OperationId is the one returned by BeginVersionEnvironmentProvisioningResponseDto for the same
/// project.
/// </summary>
public class FinishVersionEnvironmentProvisioningWaitRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid OperationId { get; set; }
}
