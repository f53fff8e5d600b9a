/*
 * Brief view of a prerequisite task: id, name, type and status, with both enums written to JSON as
 * their names.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Enums;

namespace Contracts.Dto.Tasks;

public class TaskDependencySummaryDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public TaskType TaskType { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public Contracts.Domain.Enums.TaskStatus Status { get; set; }
}
