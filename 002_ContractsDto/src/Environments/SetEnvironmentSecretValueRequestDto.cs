/*
 * Sets one config value of a given config type on a project environment by key.
 */
using System;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;

namespace Contracts.Dto.Environments;

public class SetEnvironmentSecretValueRequestDto
{
    public Guid ProjectId { get; set; }
    public ConfigType Type { get; set; }
    public string EnvironmentName { get; set; } = string.Empty;
    public string ConfigKey { get; set; } = string.Empty;

    /// <summary>
    /// This is the only field of the request tagged with SensitiveData.
    /// </summary>
    [SensitiveData]
    public string SecretValue { get; set; } = string.Empty;
}
