/*
 * Describes one file node in a project tree: its name, its path and its diff state.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class FileTreeFileDto
{
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    public DiffType DiffState { get; set; }
}
