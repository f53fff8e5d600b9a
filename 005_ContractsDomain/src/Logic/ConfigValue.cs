/*
 * Describes one named configuration entry of a ConfigType, with an optional value, a secret flag,
 * an optional secret id and a description. The parameterless constructor leaves Name empty. The
 * other constructor sets every field, and only name and type are required.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class ConfigValue
{
    public string Name { get; set; } = string.Empty;
    public ConfigType Type { get; set; }
    public string? Value { get; set; }
    public bool IsSecret { get; set; }
    public Guid? SecretId { get; set; }
    public string? Description { get; set; }

    public ConfigValue() { }

    public ConfigValue(string name, ConfigType type, string? value = null, bool isSecret = false, Guid? secretId = null, string? description = null)
    {
        Name = name;
        Type = type;
        Value = value;
        IsSecret = isSecret;
        SecretId = secretId;
        Description = description;
    }
}
