/*
 * Builds a unified-diff text for one file from a base and a goal version, after converting CRLF
 * and lone CR line endings to LF. Equal input gives an empty string, and when either side has no
 * lines the whole file becomes one hunk of removals and additions. Otherwise DiffPlex compares the
 * two texts line by line, and its blocks are grouped into hunks with up to contextLines unchanged
 * lines around them. A line that ends its file without a newline is followed by a "\ No newline at
 * end of file" marker.
 */
using DiffPlex;
using DiffPlex.Model;

namespace App.Local.Engines;

public static class DesignDiffEngine
{
    public static string ReadableDiff(string path, string? baseContent, string? goalContent, int contextLines = 6)
    {
        var normalizedBase = Normalize(baseContent);
        var normalizedGoal = Normalize(goalContent);
        // Comparing after normalization means a difference only in CRLF versus LF line endings
        // yields no diff.
        if (normalizedBase == normalizedGoal)
            return string.Empty;

        contextLines = Math.Max(0, contextLines);
        var oldLines = Lines(normalizedBase);
        var newLines = Lines(normalizedGoal);
        // A null side is labelled /dev/null and given the range 0,0, so a created or deleted file
        // shows every line of the other side.
        if (oldLines.Length == 0 || newLines.Length == 0)
        {
            var all = new System.Text.StringBuilder();
            all.Append("--- ").Append(baseContent == null ? "/dev/null" : "a/" + path).Append('\n');
            all.Append("+++ ").Append(goalContent == null ? "/dev/null" : "b/" + path).Append('\n');
            all.Append("@@ -").Append(oldLines.Length == 0 ? "0,0" : $"1,{oldLines.Length}").Append(" +").Append(newLines.Length == 0 ? "0,0" : $"1,{newLines.Length}").Append(" @@\n");
            for (var i = 0; i < oldLines.Length; i++)
                AppendLine(all, '-', oldLines[i], i == oldLines.Length - 1 && normalizedBase != null && !normalizedBase.EndsWith('\n'));
            for (var i = 0; i < newLines.Length; i++)
                AppendLine(all, '+', newLines[i], i == newLines.Length - 1 && normalizedGoal != null && !normalizedGoal.EndsWith('\n'));
            return all.ToString();
        }

        // Chunks keeps each line's own trailing newline, so a last line with and without a newline
        // compare as different.
        var chunks = new Differ().CreateCustomDiffs(normalizedBase ?? string.Empty, normalizedGoal ?? string.Empty, false, Chunks).DiffBlocks;
        if (chunks.Count == 0)
        {
            // Differ can ignore inserted blank lines/terminal newline changes. Preserve a real textual
            // diff rather than mistaking insignificant formatting for no diff.
            var start = Math.Max(0, oldLines.Length - 1 - contextLines);
            var fallback = new System.Text.StringBuilder();
            fallback.Append("--- a/").Append(path).Append("\n+++ b/").Append(path).Append('\n');
            fallback.Append("@@ -").Append(start + 1).Append(',').Append(oldLines.Length - start).Append(" +").Append(start + 1).Append(',').Append(newLines.Length - start).Append(" @@\n");
            for (var i = start; i < oldLines.Length - 1; i++)
                AppendLine(fallback, ' ', oldLines[i], false);
            AppendLine(fallback, '-', oldLines[oldLines.Length - 1], !normalizedBase!.EndsWith('\n'));
            AppendLine(fallback, '+', newLines[newLines.Length - 1], !normalizedGoal!.EndsWith('\n'));
            return fallback.ToString();
        }

        var output = new System.Text.StringBuilder();
        output.Append("--- ").Append(baseContent == null ? "/dev/null" : "a/" + path).Append('\n');
        output.Append("+++ ").Append(goalContent == null ? "/dev/null" : "b/" + path).Append('\n');

        for (var c = 0; c < chunks.Count; c++)
        {
            var currentBlock = chunks[c];
            var oldStart = Math.Max(0, currentBlock.DeleteStartA - contextLines);
            var newStart = Math.Max(0, currentBlock.InsertStartB - contextLines);
            var oldEnd = Math.Min(oldLines.Length, currentBlock.DeleteStartA + currentBlock.DeleteCountA + contextLines);
            var newEnd = Math.Min(newLines.Length, currentBlock.InsertStartB + currentBlock.InsertCountB + contextLines);
            var last = c;
            // A following block joins this hunk when its leading context reaches back to or before
            // the current oldEnd, so overlapping context is printed only once.
            while (last + 1 < chunks.Count && chunks[last + 1].DeleteStartA - contextLines <= oldEnd)
            {
                last++;
                var block = chunks[last];
                oldEnd = Math.Min(oldLines.Length, block.DeleteStartA + block.DeleteCountA + contextLines);
                newEnd = Math.Min(newLines.Length, block.InsertStartB + block.InsertCountB + contextLines);
            }

            // An empty range prints its start without adding 1, as unified diff does for
            // zero-length ranges.
            output.Append("@@ -")
                .Append(oldStart == oldEnd ? oldStart : oldStart + 1)
                .Append(',')
                .Append(oldEnd - oldStart)
                .Append(" +")
                .Append(newStart == newEnd ? newStart : newStart + 1)
                .Append(',')
                .Append(newEnd - newStart)
                .Append(" @@\n");

            var oldIndex = oldStart;
            for (var h = c; h <= last; h++)
            {
                var block = chunks[h];
                // oldIndex walks the old file: context up to the block's deletion start, then the
                // deleted lines, while inserted lines are read from the new file at InsertStartB.
                for (; oldIndex < block.DeleteStartA; oldIndex++)
                    AppendLine(output, ' ', oldLines[oldIndex], oldIndex == oldLines.Length - 1 && !normalizedBase!.EndsWith('\n'));
                for (var i = 0; i < block.DeleteCountA; i++)
                {
                    AppendLine(output, '-', oldLines[oldIndex], oldIndex == oldLines.Length - 1 && !normalizedBase!.EndsWith('\n'));
                    oldIndex++;
                }
                for (var i = 0; i < block.InsertCountB; i++)
                {
                    var idx = block.InsertStartB + i;
                    AppendLine(output, '+', newLines[idx], idx == newLines.Length - 1 && !normalizedGoal!.EndsWith('\n'));
                }
            }
            for (; oldIndex < oldEnd; oldIndex++)
                AppendLine(output, ' ', oldLines[oldIndex], oldIndex == oldLines.Length - 1 && !normalizedBase!.EndsWith('\n'));
            // This skips the blocks already printed in this hunk, so the loop's increment moves to
            // the first block not yet printed.
            c = last;
        }
        return output.ToString();
    }

    private static string? Normalize(string? text) => text?.Replace("\r\n", "\n").Replace('\r', '\n');
    /// <summary>
    /// Splitting on a trailing LF leaves an empty last element, which is dropped, so "a\nb\n" and
    /// "a\nb" both give two lines.
    /// </summary>
    private static string[] Lines(string? text) => string.IsNullOrEmpty(text) ? [] : text.Split('\n')[..^(text.EndsWith('\n') ? 1 : 0)];
    private static string[] Chunks(string? text)
    {
        var lines = Lines(text);
        for (var i = 0; i < lines.Length; i++)
            if (i < lines.Length - 1 || text!.EndsWith('\n')) lines[i] += "\n";
        return lines;
    }
    private static void AppendLine(System.Text.StringBuilder output, char prefix, string line, bool missingNewline)
    {
        output.Append(prefix).Append(line).Append('\n');
        if (missingNewline) output.Append("\\ No newline at end of file\n");
    }
}
