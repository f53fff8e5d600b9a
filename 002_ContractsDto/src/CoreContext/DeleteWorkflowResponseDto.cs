/*
 * Carries the outcome of a workflow deletion, plus a system context when one is returned.
 */
namespace Contracts.Dto.CoreContext;

public class DeleteWorkflowResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public SystemContextDto? SystemContext { get; set; }
}
