/*
 * Applies the hunks of one file's unified diff to that file's text and returns the new text, or
 * throws. Parse turns the diff into hunks of context, delete and add lines, plus two flags for the
 * end-of-file newline. ApplyUnifiedDiff walks the hunks in order with a cursor into the original
 * lines. It places each hunk with Matches at the header position or with FindNearest around it,
 * copies the untouched lines and then replays the hunk. The output is built in a separate list, so
 * a throw returns no text at all.
 */
using System.Text.RegularExpressions;
using App.Local.Utilities.I18n;

namespace App.Local.Engines;

/// <summary>
/// Applies a single-file unified diff (as written by git or by the coding agent) to a file's text.
/// Hunks are applied in order at the line their header names; when the old lines are not found
/// there, the nearest later position where they all match is used, as <c>patch</c> does with an
/// offset. Anything that cannot be placed exactly throws, and nothing is partly applied.
/// </summary>
public class UnifiedDiffEngine
{
    /// <summary>
    /// An omitted count means 1, so "@@ -7 +7,2 @@" gives OldStart 7, OldCount 1 and NewCount 2.
    /// </summary>
    private static readonly Regex HunkHeader = new(@"^@@ -(\d+)(?:,(\d+))? \+(\d+)(?:,(\d+))? @@", RegexOptions.Compiled);

    private readonly LocalizerFactory _localizerFactory;

    public UnifiedDiffEngine(LocalizerFactory localizerFactory)
    {
        _localizerFactory = localizerFactory;
    }

    private enum LineOperation
    {
        Context,
        Delete,
        Add
    }

    private sealed record DiffLine(LineOperation Operation, string Text);

    /// <summary>
    /// OldStart is the 1-based line from the header. OldCount and NewCount only serve to reject
    /// hunks whose body contradicts them.
    /// </summary>
    private sealed class Hunk
    {
        public required string Header { get; init; }
        public int OldStart { get; init; }
        public int OldCount { get; init; }
        public int NewCount { get; init; }
        public List<DiffLine> Lines { get; } = new();
    }

    public string ApplyUnifiedDiff(string original, string diff, string filePath)
    {
        var t = _localizerFactory.Create();
        // One "\r\n" anywhere in the original makes every output line end in "\r\n".
        var newline = original.Contains("\r\n") ? "\r\n" : "\n";
        var lines = SplitLines(original);
        // An empty original counts as ending in a newline, so a file created from nothing gets a
        // final newline unless a marker says otherwise.
        var endsWithNewline = original.Length == 0 || original.EndsWith('\n');

        var (hunks, newSideEndsWithoutNewline, oldSideEndsWithoutNewline) = Parse(diff, filePath, t);
        if (hunks.Count == 0)
        {
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_NoHunks), filePath));
        }

        var result = new List<string>(lines.Count);
        var cursor = 0; // index in the original of the first line not yet copied
        foreach (var hunk in hunks)
        {
            var oldLines = hunk.Lines.Where(l => l.Operation != LineOperation.Add).ToList();
            // A header that promises old lines, with a body of only additions, is refused rather
            // than treated as an insertion. The next check does the same for promised new lines
            // with a body of only deletions.
            if (hunk.OldCount > 0 && oldLines.Count == 0)
            {
                throw new InvalidOperationException(string.Format(
                    t.T(LocalStringKey.UnifiedDiff_ExpectedToTouchOriginalLinesNoneMatched), filePath, hunk.OldCount));
            }

            if (hunk.NewCount > 0 && hunk.Lines.All(l => l.Operation == LineOperation.Delete))
            {
                throw new InvalidOperationException(string.Format(
                    t.T(LocalStringKey.UnifiedDiff_ExpectedToAddNewLinesNoneProvided), filePath, hunk.NewCount));
            }

            // With no old lines the header names the line after which the new lines go.
            var start = oldLines.Count == 0 ? hunk.OldStart : Math.Max(hunk.OldStart - 1, 0);
            if (start > lines.Count)
            {
                throw new InvalidOperationException(string.Format(
                    t.T(LocalStringKey.UnifiedDiff_TargetsLineBeyondFile), filePath, hunk.OldStart, lines.Count));
            }

            // FindNearest runs only when the header position misses. ThrowFirstMismatch always
            // throws, so start never becomes -1.
            if (!Matches(lines, start, oldLines))
            {
                var found = FindNearest(lines, cursor, start, oldLines);
                if (found < 0)
                {
                    ThrowFirstMismatch(lines, start, hunk, filePath, t);
                }

                start = found;
            }

            // An insertion, or an exact match at the header position, is accepted without looking
            // at the cursor, so it can point back into lines that an earlier hunk already
            // consumed.
            if (start < cursor)
            {
                throw new InvalidOperationException(string.Format(
                    t.T(LocalStringKey.UnifiedDiff_OverlapsPreviouslyAppliedHunks), filePath));
            }

            result.AddRange(lines.Skip(cursor).Take(start - cursor));
            var position = start;
            foreach (var line in hunk.Lines)
            {
                switch (line.Operation)
                {
                    case LineOperation.Context:
                        // Context takes the file's own line, not the diff's text, so trailing
                        // whitespace that SameLine ignored is kept as it was.
                        result.Add(lines[position]);
                        position++;
                        break;
                    case LineOperation.Delete:
                        position++;
                        break;
                    case LineOperation.Add:
                        result.Add(line.Text);
                        break;
                    default:
                        throw new InvalidOperationException(t.T(LocalStringKey.UnifiedDiff_UnknownOperation));
                }
            }

            // position now sits just past the last original line the hunk covered, and the next
            // hunk may not start before it.
            cursor = position;
        }

        result.AddRange(lines.Skip(cursor));

        // The "\ No newline at end of file" marker decides the last line's ending when the diff
        // touched it; otherwise the original's ending is kept.
        if (newSideEndsWithoutNewline)
        {
            // For example, the original "a\nb\n" with a hunk replacing b by c, followed by the
            // marker after the + line, gives "a\nc".
            endsWithNewline = false;
        }
        else if (oldSideEndsWithoutNewline)
        {
            // The old side lacked a final newline and the new side did not repeat the marker, so
            // the new text gains one. An empty result stays the empty string whatever this flag
            // is.
            endsWithNewline = true;
        }

        var text = string.Join(newline, result);
        return endsWithNewline && result.Count > 0 ? text + newline : text;
    }

    /// <summary>
    /// Strips trailing '\r' from each piece and drops the empty piece after a final newline. So
    /// "a\r\nb\r\n" gives ["a", "b"] and "a\n\n" gives ["a", ""].
    /// </summary>
    private static List<string> SplitLines(string content)
    {
        if (content.Length == 0)
        {
            return new List<string>();
        }

        var lines = content.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        if (content.EndsWith('\n'))
        {
            lines.RemoveAt(lines.Count - 1);
        }

        return lines;
    }

    /// <summary>
    /// The old-side flag is returned only when the new-side flag is not set, so the caller never
    /// sees both set. Folding CRLF to LF keeps a '\r' out of the text of added lines.
    /// </summary>
    private static (List<Hunk> Hunks, bool NewSideEndsWithoutNewline, bool OldSideEndsWithoutNewline) Parse(
        string diff, string filePath, ILocalizer t)
    {
        var hunks = new List<Hunk>();
        Hunk? current = null;
        var newNoNewline = false;
        var oldNoNewline = false;
        var diffLines = diff.Replace("\r\n", "\n").Split('\n');
        // The split leaves one empty entry after a trailing newline; it is not a blank context line.
        var count = diff.EndsWith('\n') ? diffLines.Length - 1 : diffLines.Length;

        for (var i = 0; i < count; i++)
        {
            var raw = diffLines[i];
            if (raw.StartsWith("@@", StringComparison.Ordinal))
            {
                var match = HunkHeader.Match(raw);
                if (!match.Success)
                {
                    throw new InvalidOperationException(string.Format(
                        t.T(LocalStringKey.UnifiedDiff_MalformedHunkHeader), raw, filePath));
                }

                current = new Hunk
                {
                    Header = raw,
                    OldStart = int.Parse(match.Groups[1].Value),
                    OldCount = match.Groups[2].Success ? int.Parse(match.Groups[2].Value) : 1,
                    NewCount = match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : 1
                };
                hunks.Add(current);
                continue;
            }

            if (current is null)
            {
                // File headers (diff --git, index, ---, +++, mode lines) come before the first hunk.
                continue;
            }

            // A "--- " line alone is an ordinary deletion of text that begins with "-- ". Only
            // when a "+++ " line follows is it taken as the next file's header.
            if (raw.StartsWith("--- ", StringComparison.Ordinal) && i + 1 < count &&
                diffLines[i + 1].StartsWith("+++ ", StringComparison.Ordinal))
            {
                // The next file's header; only the first file is applied.
                break;
            }

            if (raw.StartsWith("diff --git ", StringComparison.Ordinal))
            {
                break;
            }

            if (raw.Length == 0)
            {
                // Editors and models often drop the single space of an empty context line.
                current.Lines.Add(new DiffLine(LineOperation.Context, string.Empty));
                continue;
            }

            switch (raw[0])
            {
                case ' ':
                    current.Lines.Add(new DiffLine(LineOperation.Context, raw[1..]));
                    break;
                case '-':
                    current.Lines.Add(new DiffLine(LineOperation.Delete, raw[1..]));
                    break;
                case '+':
                    current.Lines.Add(new DiffLine(LineOperation.Add, raw[1..]));
                    break;
                // The marker applies to the line before it. After a deletion it means the old file
                // ended without a newline. After a context line or an added line it is recorded
                // for the new side.
                case '\\':
                    var previous = current.Lines.LastOrDefault();
                    if (previous?.Operation == LineOperation.Delete) oldNoNewline = true;
                    else if (previous is not null) newNoNewline = true;
                    break;
                default:
                    throw new InvalidOperationException(string.Format(
                        t.T(LocalStringKey.UnifiedDiff_UnexpectedLinePrefix), raw[0], filePath));
            }
        }

        return (hunks, newNoNewline, oldNoNewline && !newNoNewline);
    }

    /// <summary>
    /// Returns false when the old lines would run past the end of the file, so callers may pass any
    /// start up to lines.Count.
    /// </summary>
    private static bool Matches(List<string> lines, int start, List<DiffLine> oldLines)
    {
        if (start + oldLines.Count > lines.Count)
        {
            return false;
        }

        for (var i = 0; i < oldLines.Count; i++)
        {
            if (!SameLine(lines[start + i], oldLines[i].Text))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>The matching position closest to the header's line, never before the cursor.</summary>
    private static int FindNearest(List<string> lines, int cursor, int expected, List<DiffLine> oldLines)
    {
        if (oldLines.Count == 0)
        {
            return -1;
        }

        // last is the highest start at which all the old lines still fit. Distances grow from 1,
        // and the earlier position is tried before the later one. With expected 10, cursor 4 and
        // matches at 7 and 13, both are at distance 3, so 7 wins. expected itself is skipped,
        // since the caller already tried it.
        var last = lines.Count - oldLines.Count;
        for (var distance = 1; expected - distance >= cursor || expected + distance <= last; distance++)
        {
            if (expected - distance >= cursor && expected - distance <= last && Matches(lines, expected - distance, oldLines))
                return expected - distance;
            if (expected + distance <= last && expected + distance >= cursor && Matches(lines, expected + distance, oldLines))
                return expected + distance;
        }

        return -1;
    }

    private static void ThrowFirstMismatch(List<string> lines, int start, Hunk hunk, string filePath, ILocalizer t)
    {
        // Replays the old lines from the header's position and throws at the first one that lies
        // past the end or differs, using position + 1 as its line number.
        var position = start;
        foreach (var line in hunk.Lines.Where(l => l.Operation != LineOperation.Add))
        {
            var lineNumber = position + 1;
            if (line.Operation == LineOperation.Context)
            {
                if (position >= lines.Count)
                    throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_ReferencesLineBeyondEnd), filePath, lineNumber));
                if (!SameLine(lines[position], line.Text))
                    throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_ContextLineMismatch), filePath, line.Text, lineNumber));
            }
            else
            {
                if (position >= lines.Count)
                    throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_DeleteLineBeyondFile), filePath, lineNumber));
                if (!SameLine(lines[position], line.Text))
                    throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_DeletionLineMismatch), filePath, line.Text, lineNumber));
            }

            position++;
        }

        // Every line matched at the header's position; this is unreachable for a real mismatch.
        throw new InvalidOperationException(string.Format(t.T(LocalStringKey.UnifiedDiff_ContextLineMismatch), filePath, hunk.Header, start + 1));
    }

    // Trailing whitespace differences (and a stray \r) do not count as a mismatch.
    private static bool SameLine(string fileLine, string diffLine) =>
        string.Equals(fileLine.TrimEnd(), diffLine.TrimEnd(), StringComparison.Ordinal);
}
