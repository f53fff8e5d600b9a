/*
 * Carries the outcome of a workflow edit, plus a system context when one is returned.
 */
namespace Contracts.Dto.CoreContext;

public class EditWorkflowResponseDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public SystemContextDto? SystemContext { get; set; }
}
