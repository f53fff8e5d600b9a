/*
 * Lists the projects of one workspace, together with its id.
 */
namespace Contracts.Dto
{
    public class WorkspaceProjectsDto
    {
        public List<ProjectDto> Projects { get; set; } = new List<ProjectDto>();
        public Guid WorkspaceId { get; set; }
    }
}
