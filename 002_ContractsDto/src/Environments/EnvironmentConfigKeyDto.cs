/*
 * Identifies a config key and whether its value is flagged as secret.
 */
namespace Contracts.Dto.Environments;

public class EnvironmentConfigKeyDto
{
    public string ConfigKey { get; set; } = string.Empty;
    public bool IsSecret { get; set; }
}
