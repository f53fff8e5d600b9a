using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class SubAgentHandoff
{
    public AgentType AgentType { get; set; }

    /// <summary>
    /// <see cref="AgentType.Salesman"/> is asynchronous: the parent thread records this handoff, starts
    /// a child thread and waits at a transient gate outside the Thread document. If the release message
    /// cannot reach that gate (server restart, client disconnect, cancellation, or lease timeout), the
    /// durable boundary is closed as cancelled and the agent creates a normal explicit continuation.
    /// </summary>
    public bool RunsInBackground { get; set; }

    /// <summary>Durable outcome of an asynchronous Salesman handoff.</summary>
    public bool Cancelled { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// ChildThreadId identifies the child thread this handoff started or reused.
    /// </summary>
    public Guid ChildThreadId { get; set; }
    public bool UsesContinuousThread { get; set; }
    /// <summary>
    /// ReusedContinuousThread is only meaningful when UsesContinuousThread is true.
    /// </summary>
    public bool ReusedContinuousThread { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Unique identifier for this particular handoff *instance*. It is set when the
    /// handoff tool executes and is stable for the lifetime of the underlying
    /// SubAgentHandoff element. This is used together with BoundaryMessageId to
    /// 1) look-up background notes and 2) guarantee de-duplication so the system
    /// can inject a single, well-ordered batch of pending notes.
    /// </summary>
    public Guid HandoffInstanceId { get; set; }

    /// <summary>
    /// The identifier of the message that starts the post-return turn (i.e. the first
    /// message produced after the child thread has completed this specific handoff). All
    /// Background-Build notes created while this handoff is blocked must use this value so
    /// they may be retrieved later and also avoids race conditions in note retrieval logic.
    /// </summary>
    public Guid BoundaryMessageId { get; set; }
    /// <summary>
    /// Notes collected while the handoff is blocked are stored here, keyed through
    /// HandoffInstanceId and BoundaryMessageId.
    /// </summary>
    public List<BackgroundBuildNote> Notes { get; set; } = new();

    /// <summary>
    /// Timestamp when the Parent retrieved the result. 
    /// Used to identify "late notes" for the next boundary.
    /// </summary>
    public DateTime? CompletedAt { get; set; }
}
