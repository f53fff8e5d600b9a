/*
 * Tool input for creating a planning task, with SchemaDescription texts guiding the caller on each
 * field. It has the same fields as PlanningTaskCreateToolDto except DesignParts, so any change to
 * shared fields or descriptions usually belongs in both classes.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;

namespace Contracts.Dto.Tasks;

public class PlanningTaskCreateInputDto
{
    [SchemaDescription("What kind of task to create (Development, BugFix, Ui, Refactor).")]
    public TaskType TaskType { get; set; }

    [SchemaDescription("Short, user-visible task title.")]
    public string Name { get; set; } = string.Empty;

    [SchemaDescription("Detailed task narrative: what to build/change and why. Should be actionable and user-focused.")]
    public string DevelopmentNarrative { get; set; } = string.Empty;

    /// <summary>
    /// Starts empty, so a new task has no prerequisites unless ids are listed.
    /// </summary>
    [SchemaDescription("List of prerequisite TaskIds that must be completed before this task can be started.")]
    public List<Guid> DependsOnTaskIds { get; set; } = new();

    [SchemaDescription("Short user-visible name of the cohesive implementation phase, such as Basic sign up and log in.")]
    public string PlanningPhaseName { get; set; } = string.Empty;

    /// <summary>
    /// Worked example: two tasks given 1 form one phase and come before any task given 2.
    /// </summary>
    [SchemaDescription("Implementation order for this phase. Tasks in the same phase use the same number; lower phases come first.")]
    public int PlanningPhaseOrder { get; set; }

    [SchemaDescription("The Id of the Later item this task pulls into the current update; it leaves the Later list. Null otherwise.")]
    public Guid? FromLaterItemId { get; set; }
}
