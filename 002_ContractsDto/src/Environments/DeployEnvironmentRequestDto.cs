/*
 * Requests deployment of a named project environment for one task.
 */
using System;

namespace Contracts.Dto.Environments;

public class DeployEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
