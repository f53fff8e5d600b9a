/*
 * Carries optional inputs for an agent run: a directory node, a system context, string metadata
 * and attachments, plus nullable model, reasoning effort and verbosity overrides. Metadata and
 * attachments start as empty collections rather than null.
 */
using Contracts.Domain.Database;

namespace Contracts.Domain.Logic;


public class AgentContext
{
    public DirectoryNode? DirectoryNode { get; set; }
    public Database.SystemContext? SystemContext { get; set; }

    public Dictionary<string, string> Metadata { get; set; } = new();
    public List<TaskAttachment> TaskAttachments { get; set; } = new();

    
    public string? ModelOverride { get; set; }
    public string? ReasoningEffort { get; set; }
    public string? Verbosity { get; set; }
}
