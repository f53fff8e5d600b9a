using System;
using Contracts.Domain.Logic;

namespace Contracts.Dto.Design;

/// <summary>
/// The fields an author names when moving an unstarted task out of the plan — exactly
/// what the <c>move_task_to_later</c> tool accepts from a coding agent. A top-level type because its
/// schema is the tool's input schema.
/// </summary>
public class MoveTaskToLaterToolDto
{
    /// <summary>
    /// Only an unstarted task in the current update fits this tool.
    /// </summary>
    [SchemaDescription("The Id of an unstarted task in the current update to move to the Later list.")]
    public Guid TaskId { get; set; }

    [SchemaDescription("Optional short note on why it waits, added to the Later item's description.")]
    public string? Note { get; set; }
}
