namespace Contracts.Dto.Versions;

/// <summary>
/// Model tool payload for <c>update_version_workflow_implemented_details</c>.
/// Does not include Riff project or version identifiers — those are supplied by the server.
/// </summary>
public class UpdateVersionWorkflowImplementedDetailsToolCallDto
{
    /// <summary>
    /// Same fields as the request shape, minus project and version ids.
    /// </summary>
    public string WorkflowName { get; set; } = string.Empty;
    public string ImplementedDetails { get; set; } = string.Empty;
}
