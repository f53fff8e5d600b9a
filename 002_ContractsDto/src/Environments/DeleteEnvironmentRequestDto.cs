/*
 * Names the project and the environment to delete; the name defaults to empty.
 */
using System;

namespace Contracts.Dto.Environments;

public class DeleteEnvironmentRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
}
