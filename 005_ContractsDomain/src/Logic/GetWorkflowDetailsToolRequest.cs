/*
 * Input naming, by id, the workflows whose details a tool should fetch; empty by default.
 */
namespace Contracts.Domain.Logic;

public class GetWorkflowDetailsToolRequest
{
    public List<Guid> WorkflowIds { get; set; } = [];
}
