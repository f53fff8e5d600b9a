/*
 * Sets config values on a project environment and names keys to remove in the same request.
 */
using System;
using System.Collections.Generic;

namespace Contracts.Dto.Environments;

public class SetEnvironmentConfigValuesRequestDto
{
    public Guid ProjectId { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public List<ConfigValueDto> ConfigValues { get; set; } = new List<ConfigValueDto>();
    /// <summary>
    /// Each removal is identified by its key and secret flag, not by a value.
    /// </summary>
    public List<EnvironmentConfigKeyDto> ConfigsToRemove { get; set; } = new List<EnvironmentConfigKeyDto>();
}
