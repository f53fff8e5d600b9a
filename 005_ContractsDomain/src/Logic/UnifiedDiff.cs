/*
 * Models parsed unified diffs: hunks hold their original and new ranges plus tagged lines, and a
 * parse result returns plain lines and whether the new file ends in a newline.
 */
using Contracts.Domain.Enums;

namespace Contracts.Domain.Logic;

public class DiffLine(DiffOperation operation, string content)
{
    public DiffOperation Operation { get; } = operation;
    public string Content { get; } = content;
}

public class DiffHunk(int originalStart, int originalLength, int newStart, int newLength)
{
    /// <summary>
    /// Starts empty; lines are appended after construction, since the constructor takes only the
    /// ranges.
    /// </summary>
    public List<DiffLine> Lines { get; } = [];
    public int OriginalStart { get; } = originalStart;
    public int OriginalLength { get; } = originalLength;
    public int NewStart { get; } = newStart;
    public int NewLength { get; } = newLength;
}

public class DiffParseResult(List<string> lines, bool? newFileEndsWithNewline)
{
    public List<string> Lines { get; } = lines;
    /// <summary>
    /// Nullable, so null leaves the trailing newline unstated, apart from true and false.
    /// </summary>
    public bool? NewFileEndsWithNewline { get; } = newFileEndsWithNewline;
}
