/*
 * Holds a Gitea workflow status as an optional free-text string.
 */
namespace Contracts.Dto.Environments;

public class GiteaWorkflowStatusDto
{
    public string? Status { get; set; }
}
