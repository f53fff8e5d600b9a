/*
 * Requests a deployment preview for an environment, with an optional version, a list of task ids
 * and an expected commit.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Dto.Environments;

public class PreviewDeploymentRequestDto
{
    public Guid ProjectId { get; set; }
    /// <summary>
    /// Has no default, so it stays null until assigned.
    /// </summary>
    public string EnvironmentName { get; set; }
    public Guid? VersionId { get; set; }
    public List<Guid> TaskIds { get; set; } = new List<Guid>();
    public string ExpectedCommitSha { get; set; } = string.Empty;
}
