namespace Contracts.Domain.Logic;

/// <summary>
/// Stable keys for per-subagent metadata attached to the Task-tool invocation
/// that spawned a subagent. Lets the parent thread track status, design and
/// overview for each child, and lets every subagent share per-thread state
/// (e.g. the active task) with its mailbox siblings by keying on the same
/// <c>ParentToolCallId</c>. The UI reads these directly from the dropdown
/// payload without needing to fetch the child thread.
/// </summary>
public static class SubAgentMetadataKeys
{
    /// <summary>
    /// These string values are the stored keys themselves. Renaming one stops earlier metadata from
    /// being found under the new key. All keys share the "subAgent." prefix, so new keys should
    /// also use it.
    /// </summary>
    public const string IsSubAgent = "subAgent.isSubAgent";
    public const string ParentThreadId = "subAgent.parentThreadId";
    public const string ParentToolCallId = "subAgent.parentToolCallId";
    public const string DisplayName = "subAgent.displayName";
    public const string Assignment = "subAgent.assignment";
    public const string Overview = "subAgent.overview";
    public const string Design = "subAgent.design";
    public const string ActiveTask = "subAgent.activeTask";
}
