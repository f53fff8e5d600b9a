/*
 * Summarizes a project for an overview screen: its ids, names, optional description, flavor and
 * shadcn flag, overview text, workflow count, initial-planning state and thread, and version-flow
 * settings.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.Projects;

public class ProjectOverviewDto
{
    public Guid Id { get; set; }
    public Guid WorkspaceId { get; set; }
    public string UserFriendlyName { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ProjectFlavorDto? Flavor { get; set; }
    public string Overview { get; set; } = string.Empty;
    public bool? UsesShadcnUi { get; set; }
    public int WorkflowCount { get; set; }
    public bool InitialPlanningComplete { get; set; }
    public Guid? InitialPlanningThreadId { get; set; }
    public bool UseVersionFlow { get; set; }
    public VersionFlowBuildPath VersionFlowBuildPath { get; set; }
}
