/*
 * Carries a project id and its workflow ids in the order wanted.
 */
namespace Contracts.Dto
{
    public class UpdateWorkflowOrderRequestDto
    {
        public Guid ProjectId { get; set; }
        public List<Guid> WorkflowOrder { get; set; } = new List<Guid>();
    }
}
