/*
 * Describes one conflicted file: its path, the conflict type, which of index stages one to three
 * it has, and its conflict hunks.
 */
namespace Contracts.Dto.LocalGit;

public class LocalGitConflictFileDto
{
    public string Path { get; set; } = string.Empty;
    public string ConflictType { get; set; } = string.Empty;
    public bool HasStage1 { get; set; }
    public bool HasStage2 { get; set; }
    public bool HasStage3 { get; set; }
    public List<string> Hunks { get; set; } = new();
}
