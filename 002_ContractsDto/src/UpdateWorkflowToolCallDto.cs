using Contracts.Domain.Database.CoreContext;

namespace Contracts.Dto
{
    /// <summary>
    /// Update-specific DTO for tool argument payloads.
    /// All property names match the tool schema so JSON deserialization works correctly.
    /// </summary>
    public class UpdateWorkflowToolCallDto
    {
        /// <summary>
        /// The GUID of the workflow to update.
        /// </summary>
        public Guid WorkflowId { get; set; }

        /// <summary>
        /// Optional new name for the workflow. Pass null to keep the current name.
        /// </summary>
        public string? NewWorkflowName { get; set; }

        /// <summary>
        /// Optional new description for the workflow. Pass null to keep the current description.
        /// </summary>
        public string? NewWorkflowDescription { get; set; }

        /// <summary>
        /// Optional summary of what changed in the workflow. Pass null to omit.
        /// </summary>
        public string? ChangeSummary { get; set; }
    }
}
