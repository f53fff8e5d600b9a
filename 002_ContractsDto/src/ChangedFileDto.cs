/*
 * Pairs a changed file's relative path with the kind of diff.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class ChangedFileDto
{
    public string RelativePath { get; set; } = string.Empty;
    public DiffType DiffType { get; set; }
}
