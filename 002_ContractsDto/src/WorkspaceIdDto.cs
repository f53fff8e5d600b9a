/*
 * Wraps a single workspace id for requests.
 */
namespace Contracts.Dto
{
    public class WorkspaceIdDto
    {
        public Guid WorkspaceId { get; set; }
    }
}
