/*
 * Lists a user's workspaces; the list is empty by default.
 */
namespace Contracts.Dto
{
    public class UserWorkspacesDto
    {
        public List<WorkspaceDto> Workspaces { get; set; } = new List<WorkspaceDto>();
    }
}
