using System;

namespace Contracts.Dto.Design;

/// <summary>
/// The <c>move_task_to_later</c> tool's arguments as the server receives them — the task to move and
/// the optional note.
/// </summary>
public class MoveTaskToLaterRequestDto
{
    /// <summary>
    /// Adds ProjectId to the tool's fields; the server sets it, not the agent.
    /// </summary>
    public Guid ProjectId { get; set; }

    public Guid TaskId { get; set; }

    public string? Note { get; set; }
}
