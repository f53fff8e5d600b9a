/*
 * Tool-call payload that asks the user to upload images for a task, with a prompt explaining which
 * image is needed.
 */
using Contracts.Domain.Logic;

namespace Contracts.Dto.Tasks;

public class RequestTaskImageUploadToolCallDto
{
    [SchemaDescription("The task that should receive the uploaded images.")]
    public Guid TaskId { get; set; }

    [SchemaDescription("A short, user-friendly explanation of which image is needed and why.")]
    public string Prompt { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so leaving it out allows several images to be selected.
    /// </summary>
    [SchemaDescription("Whether the user may select more than one image.")]
    public bool AllowMultiple { get; set; } = true;
}
