/*
 * Read model for a version's task planning: the device platform posture, overview and design text,
 * workflows, user types and term definitions.
 */
using Contracts.Domain.Enums;
using Contracts.Dto.CoreContext;
using Contracts.Dto.Tasks;

namespace Contracts.Dto.Versions;

public class VersionTaskPlanningViewDto
{
    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; }
    public string Overview { get; set; } = string.Empty;
    public string Design { get; set; } = string.Empty;
    public List<WorkflowDto> Workflows { get; set; } = new();
    public List<UserTypeDto> UserTypes { get; set; } = new();
    public List<TermDefinitionDto> TermDefinitions { get; set; } = new();
    /// <summary>
    /// Nested task view that starts as an empty ProjectTaskViewDto, so it is not null on
    /// construction.
    /// </summary>
    public ProjectTaskViewDto TaskView { get; set; } = new();
}
