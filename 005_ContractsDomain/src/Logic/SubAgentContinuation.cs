/*
 * Records a sub-agent's reusable child thread; both timestamps start at the UTC construction time,
 * and LastUsedAt can be moved forward later.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class SubAgentContinuation
{
    public AgentType AgentType { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public Guid ChildThreadId { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastUsedAt { get; set; } = DateTime.UtcNow;
}
