namespace Contracts.Domain.Enums;

/// <summary>
/// Represents the current state of a thread in the state machine.
/// </summary>
public enum ThreadStatus
{
    /// <summary>
    /// No active work - ready for new user messages.
    /// </summary>
    Idle,

    /// <summary>
    /// AI is actively processing, LLM calls, or tool execution in progress.
    /// </summary>
    Running,

    /// <summary>
    /// AI has paused waiting for user input via AI_PromptUser tool.
    /// </summary>
    WaitingOnClient,

    /// <summary>
    /// Runtime error occurred. User can attempt recovery by clicking Send Message.
    /// </summary>
    Error
}
