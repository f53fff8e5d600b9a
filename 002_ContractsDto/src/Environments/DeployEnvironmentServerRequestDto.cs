/*
 * Server deploy request with the same fields as the local one: project, task, optional version,
 * environment, expected commit sha and request id.
 */
using System;

namespace Contracts.Dto.Environments;

public class DeployEnvironmentServerRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public Guid? VersionId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string ExpectedCommitSha { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
}
