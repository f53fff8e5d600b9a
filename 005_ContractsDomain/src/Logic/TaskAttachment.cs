/*
 * Attachment on a planning task: URL, original file name, description and image detail level, each
 * with a fresh Guid id.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class TaskAttachment
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Url { get; set; } = string.Empty;

    public string OriginalFileName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    public ImageDetailLevel ImageDetail { get; set; }
}
