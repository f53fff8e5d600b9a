/*
 * Request to attach several URL-plus-description entries to one task; TaskAttachmentInputDto is
 * the shape of each entry, and both of its strings default to empty.
 */
namespace Contracts.Dto.Tasks;

public class AddTaskAttachmentsRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public List<TaskAttachmentInputDto> Attachments { get; set; } = new();
}

public class TaskAttachmentInputDto
{
    public string Url { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
