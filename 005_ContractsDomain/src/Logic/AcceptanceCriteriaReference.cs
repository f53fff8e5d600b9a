/*
 * Points at one acceptance criterion through a workflow id, user story id and index.
 */
namespace Contracts.Domain.Logic
{
    public class AcceptanceCriteriaReference
    {
        public Guid WorkflowId { get; set; }
        public int UserStoryId { get; set; }
        public int AcceptanceCriteriaIndex { get; set; }
    }
}
