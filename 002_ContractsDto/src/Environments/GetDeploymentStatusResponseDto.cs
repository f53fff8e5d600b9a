/*
 * Deployment status: completion and success flags, a message, and an optional Gitea workflow
 * status.
 */
namespace Contracts.Dto.Environments;

public class GetDeploymentStatusResponseDto
{
    public bool Completed { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public GiteaWorkflowStatusDto? WorkflowStatus { get; set; }
}
