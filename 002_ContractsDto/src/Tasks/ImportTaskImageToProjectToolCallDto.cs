/*
 * Tool-call payload for copying a task's image attachment into an existing repository directory,
 * with each field described for the caller through SchemaDescription.
 */
using Contracts.Domain.Logic;

namespace Contracts.Dto.Tasks;

public class ImportTaskImageToProjectToolCallDto
{
    [SchemaDescription("The active task containing the image.")]
    public Guid TaskId { get; set; }

    [SchemaDescription("The task attachment ID shown in the active task image context.")]
    public Guid AttachmentId { get; set; }

    [SchemaDescription("Existing repository directory where the image should be written.")]
    public string TargetDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Nullable; when left null, the schema text says the original filename is used.
    /// </summary>
    [SchemaDescription("Optional destination filename. Defaults to the image's original filename.")]
    public string? FileName { get; set; }
}
