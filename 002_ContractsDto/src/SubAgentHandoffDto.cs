/*
 * Wire form of a sub-agent handoff attached to a tool call. It is copied field by field from the
 * domain SubAgentHandoff, and each attached note is wrapped in its own note DTO.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;
using System.Linq;

namespace Contracts.Dto;

public class SubAgentHandoffDto
{
    public AgentType AgentType { get; set; }
    public Guid ChildThreadId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public List<BackgroundBuildNoteDto> Notes { get; set; } = new List<BackgroundBuildNoteDto>();
    public bool RunsInBackground { get; set; }
    public bool Cancelled { get; set; }
    public bool UsesContinuousThread { get; set; }
    public bool ReusedContinuousThread { get; set; }
    public Guid HandoffInstanceId { get; set; }
    public Guid BoundaryMessageId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// The parameterless constructor keeps the defaults, including an empty notes list, so a
    /// serializer can create the object before it fills the properties.
    /// </summary>
    public SubAgentHandoffDto()
    {
    }

    public SubAgentHandoffDto(SubAgentHandoff handoff)
    {
        AgentType = handoff.AgentType;
        ChildThreadId = handoff.ChildThreadId;
        DisplayName = handoff.DisplayName;
        RunsInBackground = handoff.RunsInBackground;
        Cancelled = handoff.Cancelled;
        UsesContinuousThread = handoff.UsesContinuousThread;
        ReusedContinuousThread = handoff.ReusedContinuousThread;
        HandoffInstanceId = handoff.HandoffInstanceId;
        BoundaryMessageId = handoff.BoundaryMessageId;
        CreatedAt = handoff.CreatedAt;
        CompletedAt = handoff.CompletedAt;
        // A null Notes list on the source becomes an empty list here, so this constructor never
        // yields null Notes; the order of the notes is kept.
        Notes = (handoff.Notes ?? new List<BackgroundBuildNote>())
            .Select(note => new BackgroundBuildNoteDto(note))
            .ToList();
    }
}
