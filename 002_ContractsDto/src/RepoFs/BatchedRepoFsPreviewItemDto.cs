/*
 * Describes one previewed batch step: its index and operation, a title, a change tag, the
 * displayed path, and the content before and after, either of which may be null.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto.RepoFs;

public class BatchedRepoFsPreviewItemDto
{
    public int Index { get; set; }
    public BatchedRepoFsOperation Operation { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// "Add", "Edit", "Delete", "Move" or "Rename".
    /// </summary>
    public string ActionTag { get; set; } = string.Empty;
    public string PathDisplay { get; set; } = string.Empty;
    public string? OriginalContent { get; set; }
    public string? NewContent { get; set; }
}
