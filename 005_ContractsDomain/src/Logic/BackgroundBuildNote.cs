using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

/// <summary>
/// Represents a 'note' from a background sub agent to be injected to that agent's parent agent once it's returned to the parent agent.
///
/// Notes are stored in a List<BackgroundBuildNote> within a SubAgentHandoff.
/// 
/// HandoffInstanceId + BoundaryMessageId = stable unique key for a handoff, and link between notes and commands.
/// HandoffMessageId cannot be used as name is misleading and not always populated.
/// 
/// </summary>
public class BackgroundBuildNote
{
    /// <summary>
    /// PickedUpAt stays null until the note has been injected into the parent.
    /// </summary>
    public Guid Id { get; set; }
    public string Text { get; set; } = string.Empty;
    public BackgroundBuildNoteStatus Status { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? PickedUpAt { get; set; }
}
