/*
 * Asks for the deploy output of a named project environment.
 */
using System;

namespace Contracts.Dto.Environments;

public class GetEnvironmentDeployOutputRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
