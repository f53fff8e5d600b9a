/*
 * Describes one configuration item: its name, type and value, a secret flag, and an optional
 * secret id, description and service connections.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class ConfigItemDto
{
    public string Name { get; set; } = string.Empty;
    public ConfigType Type { get; set; }
    public string? Value { get; set; }
    public bool IsSecret { get; set; }
    public Guid? SecretId { get; set; }
    public string? Description { get; set; }
    public List<ServiceConnectionItemDto>? ServiceConnections { get; set; }
}
