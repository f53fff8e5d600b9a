/*
 * Request naming the project, task and attachment id to remove.
 */
namespace Contracts.Dto.Tasks;

public class RemoveTaskAttachmentRequestDto
{
    public Guid ProjectId { get; set; }
    public Guid TaskId { get; set; }
    public Guid AttachmentId { get; set; }
}
