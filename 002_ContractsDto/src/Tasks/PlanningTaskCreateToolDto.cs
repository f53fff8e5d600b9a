/*
 * Tool-call payload for creating a planning task. Each field carries a SchemaDescription that the
 * caller reads, and the class mirrors PlanningTaskCreateInputDto with an added DesignParts list.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;

namespace Contracts.Dto.Tasks;

public class PlanningTaskCreateToolDto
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

    [SchemaDescription("Implementation order for this phase. Tasks in the same phase use the same number; lower phases come first.")]
    public int PlanningPhaseOrder { get; set; }

    /// <summary>
    /// Worked example using the codes the schema text describes: ["s1", "s2/p1"] claims every
    /// remaining part of screen s1 and only part p1 of screen s2, which leaves the other parts of
    /// s2 open for later tasks.
    /// </summary>
    [SchemaDescription("Codes of the project design's screens or parts this task builds: \"s1\" for every remaining part of a screen, \"s1/p2\" for one part. A screen can be split across tasks by parts. Empty for work with no design.")]
    public List<string> DesignParts { get; set; } = new();

    [SchemaDescription("The Id of the Later item this task pulls into the current update; it leaves the Later list. Null otherwise.")]
    public Guid? FromLaterItemId { get; set; }
}
