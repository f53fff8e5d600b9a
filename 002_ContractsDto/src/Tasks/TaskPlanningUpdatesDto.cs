/*
 * Groups version-level planning views: an optional current update, an optional next update, and a
 * list of completed ones. Each of these holds a name, a version number and task summaries.
 */
namespace Contracts.Dto.Tasks;

public class TaskPlanningUpdatesDto
{
    public TaskPlanningUpdateDto? Current { get; set; }
    public TaskPlanningNextUpdateDto? Next { get; set; }
    public List<TaskPlanningCompletedUpdateDto> Completed { get; set; } = [];
}

public class TaskPlanningUpdateDto
{
    public Guid Id { get; set; }
    public int VersionNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<PlanningTaskSummaryDto> CompletedTasks { get; set; } = [];
}

public class TaskPlanningNextUpdateDto
{
    /// <summary>
    /// The next update has no Id of its own, only this CarriedFromVersionId.
    /// </summary>
    public Guid CarriedFromVersionId { get; set; }
    public int VersionNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    public List<PlanningTaskSummaryDto> Tasks { get; set; } = [];
}

public class TaskPlanningCompletedUpdateDto
{
    public Guid Id { get; set; }
    public int VersionNumber { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a completed update may carry no completion time.
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }
    public List<PlanningTaskSummaryDto> Tasks { get; set; } = [];
}
