/*
 * Local deploy request for one task's environment, with an optional version, the expected commit
 * sha and a request id.
 */
using System;

namespace Contracts.Dto.Environments;

public class DeployEnvironmentLocalRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public Guid? VersionId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    /// <summary>
    /// Both strings default to empty rather than null.
    /// </summary>
    public string ExpectedCommitSha { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
}
