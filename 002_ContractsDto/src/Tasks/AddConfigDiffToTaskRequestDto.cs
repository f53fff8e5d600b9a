/*
 * Request to add one config change to a task in a project, naming the config, the operation, its
 * type, and either a plain or a secret value.
 */
using Contracts.Domain.Enums;
using Contracts.Domain.Logic;

namespace Contracts.Dto.Tasks;

public class AddConfigDiffToTaskRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public string ConfigName { get; set; } = string.Empty;
    public ConfigDiffOperation Operation { get; set; }
    public string? ConfigValue { get; set; }

    /// <summary>
    /// Kept apart from ConfigValue and tagged with the SensitiveData attribute.
    /// </summary>
    [SensitiveData]
    public string? SecretValue { get; set; }

    public string? Description { get; set; }
    public ConfigType Type { get; set; }
    public bool IsSecret { get; set; }
}
