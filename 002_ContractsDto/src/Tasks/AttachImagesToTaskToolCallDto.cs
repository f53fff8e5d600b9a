/*
 * Tool-call payload that keeps images from earlier user messages on a task. Each reference pairs a
 * message id with an attachment index and a reason, and the SchemaDescription texts tell the
 * caller how to fill these fields.
 */
using Contracts.Domain.Logic;

namespace Contracts.Dto.Tasks;

public class AttachImagesToTaskToolCallDto
{
    [SchemaDescription("The task that should retain these images.")]
    public Guid TaskId { get; set; }

    [SchemaDescription("Explicit references to images in earlier user messages. Use the message_id and attachment_index labels shown immediately before each image in the conversation.")]
    public List<TaskImageReferenceDto> ImageReferences { get; set; } = new();
}

public class TaskImageReferenceDto
{
    [SchemaDescription("The message_id shown with the image.")]
    public Guid MessageId { get; set; }

    /// <summary>
    /// One-based per the schema text, so the first image under a message is 1, not 0; nothing here
    /// enforces that range.
    /// </summary>
    [SchemaDescription("The one-based attachment_index shown with the image.")]
    public int AttachmentIndex { get; set; }

    [SchemaDescription("A short explanation of why this image is useful to the task, such as 'useful UI reference', 'example input', or 'general theme direction'.")]
    public string Description { get; set; } = string.Empty;
}
