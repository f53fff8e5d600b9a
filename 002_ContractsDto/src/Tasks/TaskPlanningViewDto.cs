using Contracts.Domain.Enums;
using Contracts.Dto.CoreContext;

namespace Contracts.Dto.Tasks;

public class TaskPlanningViewDto
{
    /// <summary>Copied from active configuration for convenience; do not edit via task planning tools.</summary>
    public ProjectDevicePlatformPosture DevicePlatformPosture { get; set; }

    /// <summary>Pinned genesis hidden thread id when this page may continue the post-interview runway.</summary>
    public Guid? TaskPlanningGenesisThreadId { get; set; }

    /// <summary>Hidden thread the browser is currently using for task planning (restorable).</summary>
    public Guid? ActiveTaskPlanningThreadId { get; set; }

    /// <summary>Genesis runway done; draft task cards are removed.</summary>
    public bool GenesisPlanningComplete { get; set; }

    public string Overview { get; set; } = string.Empty;
    public string Design { get; set; } = string.Empty;

    /// <summary>The structured design descriptor task cards' design forms belong to;
    /// empty when none is set yet.</summary>
    public DesignBriefDto DesignBrief { get; set; } = new();

    public List<WorkflowDto> Workflows { get; set; } = [];
    public List<UserTypeDto> UserTypes { get; set; } = [];
    public List<TermDefinitionDto> TermDefinitions { get; set; } = [];

    public ProjectTaskViewDto TaskView { get; set; } = new();

    /// <summary>Current, next and completed MVP versions, drafting context.</summary>
    public TaskPlanningUpdatesDto Updates { get; set; } = new();

    /// <summary>Planner handoffs and completion-report mail waiting for MVP closure.</summary>
    public PendingPlannerWorkDto PendingPlannerWork { get; set; } = new();
}
