/*
 * Records one operation on a config value, together with that value and an optional UTC change
 * time.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class ConfigDiff
{
    public ConfigDiffOperation Operation { get; set; }
    public ConfigValue Value { get; set; } = new ConfigValue();
    public DateTime? ChangedAtUtc { get; set; }
}
