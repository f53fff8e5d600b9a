/*
 * One workspace, with its Gitea org name and whether the user owns it.
 */
namespace Contracts.Dto;
public class WorkspaceDto
{
    public Guid WorkspaceId { get; set; }
    public string WorkspaceName { get; set; } = string.Empty;
    public string GiteaOrgName { get; set; } = string.Empty;
    public bool IsUserOwner { get; set; }
}
