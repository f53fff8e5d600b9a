/*
 * Result of a design read: a file listing, optional content with a truncation flag, and a diff.
 */
using System.Collections.Generic;

namespace Contracts.Dto.Design;

public class ReadDesignResultDto
{
    /// <summary>
    /// Defaults to true, so a failed read must set it to false explicitly.
    /// </summary>
    public bool Success { get; set; } = true;

    public string Message { get; set; } = string.Empty;

    public List<DesignFileEntryDto> Files { get; set; } = new List<DesignFileEntryDto>();

    public string? Content { get; set; }

    public bool Truncated { get; set; }

    public string Diff { get; set; } = string.Empty;
}
