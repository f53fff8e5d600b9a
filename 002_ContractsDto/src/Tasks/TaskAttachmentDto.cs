/*
 * One stored task attachment with URL, original filename and description; ImageDetail is written
 * to JSON as its enum name rather than a number.
 */
using System.Text.Json.Serialization;
using Contracts.Domain.Enums;

namespace Contracts.Dto.Tasks;

public class TaskAttachmentDto
{
    public Guid Id { get; set; }
    public string Url { get; set; } = string.Empty;
    public string OriginalFileName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public ImageDetailLevel ImageDetail { get; set; }
}
