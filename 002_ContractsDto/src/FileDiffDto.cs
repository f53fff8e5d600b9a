/*
 * Describes the diff of one file: its name, its full and relative paths, the original and new
 * content, the diff text and the kind of change.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class FileDiffDto
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string OriginalContent { get; set; } = string.Empty;
    public string NewContent { get; set; } = string.Empty;
    public string DiffContent { get; set; } = string.Empty;
    public DiffType DiffType { get; set; }
}
