namespace Contracts.Domain.Enums;

/// <summary>
/// Identifies the sender of a message in an assignment thread. This is the
/// authoritative source of message direction — nothing downstream should
/// re-derive direction from prompt text or other content.
/// <list type="bullet">
/// <item><description><see cref="User"/> — a human typed the message.</description></item>
/// <item><description><see cref="AI"/> — the LLM produced an assistant reply.</description></item>
/// <item><description><see cref="System"/> — a user-role inline notification produced by Tac (e.g. the echo of a user-submitted auto-generated question).</description></item>
/// </list>
/// </summary>
public enum SenderType
{
    /// <summary>
    /// System is member zero, so default(SenderType) is System, not User. Any value left
    /// uninitialized will therefore look like a Tac notification rather than human input.
    /// </summary>
    System,
    User,
    AI
}
