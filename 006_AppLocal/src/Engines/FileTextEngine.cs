/*
 * Searches the text files under a project root for a query, case-insensitively and line by line,
 * returning matches with project-relative paths and a summary message. SearchAsync resolves the
 * optional scope, checks that it stays inside the root, and draws files from EnumerateFiles. That
 * is a lazy depth-first walk in name order that skips the listed folders and linked directories. A
 * size limit and LooksBinaryAsync filter each file before it is read whole. Collection stops at
 * MaxResults, and the message reports the count, the truncation, or why nothing was searched.
 */
using Contracts.Dto;

namespace App.Local.Engines;

/// <summary>
/// Plain-text search over a project's files: a case-insensitive substring match per line. Tool,
/// dependency and build folders are skipped, as are binary and very large files.
/// </summary>
public class FileTextEngine
{
    public const int MaxResults = 500;
    /// <summary>
    /// 1,048,576 bytes; larger files are skipped without being opened.
    /// </summary>
    private const long MaxFileBytes = 1024 * 1024;
    /// <summary>
    /// A matching line of 450 characters is returned as its first 400 characters followed by an
    /// ellipsis.
    /// </summary>
    private const int MaxLineChars = 400;

    /// <summary>
    /// Matched against a folder's own name at any depth, ignoring case, so "Bin" is skipped as
    /// well.
    /// </summary>
    private static readonly HashSet<string> SkippedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", "node_modules", "bin", "obj", "dist", "build", ".vs", ".idea", ".vite"
    };

    /// <summary>
    /// Searches the whole project, or only the file or folder at scopeRelativePath when one is
    /// given. Result paths are project-relative with '/'; line numbers are 1-based. The message
    /// says how many matches were found, or why nothing was searched.
    /// </summary>
    public async Task<(List<FindInCodebaseResultDto> Results, string Message)> SearchAsync(
        string absRoot, string query, string? scopeRelativePath)
    {
        var results = new List<FindInCodebaseResultDto>();
        // Only null or empty is refused; a query made of spaces is searched as given.
        if (string.IsNullOrEmpty(query))
            return (results, "Query is required.");

        var root = Path.GetFullPath(absRoot);
        IEnumerable<string> files;
        if (string.IsNullOrWhiteSpace(scopeRelativePath))
        {
            files = EnumerateFiles(root);
        }
        else
        {
            // Leading slashes are removed so that "/src" is read relative to the root rather than
            // as an absolute path. GetFullPath resolves any ".." before the containment check.
            var scope = Path.GetFullPath(Path.Combine(root, scopeRelativePath.Trim().TrimStart('/', '\\')));
            if (!IsWithin(scope, root))
                return (results, $"Path '{scopeRelativePath}' is outside the project.");
            if (File.Exists(scope))
                files = new[] { scope };
            else if (Directory.Exists(scope))
                files = EnumerateFiles(scope);
            else
                return (results, $"Path '{scopeRelativePath}' was not found in the project.");
        }

        var fileCount = 0;
        var truncated = false;
        foreach (var file in files)
        {
            // Checked before each file as well as after each match, so no further file is opened
            // once the limit is reached.
            if (results.Count >= MaxResults)
            {
                truncated = true;
                break;
            }

            var info = new FileInfo(file);
            if (info.Length > MaxFileBytes || await LooksBinaryAsync(file))
                continue;

            var relative = Path.GetRelativePath(root, file).Replace('\\', '/');
            var lineNumber = 0;
            var matchedHere = false;
            foreach (var line in await File.ReadAllLinesAsync(file))
            {
                lineNumber++;
                if (line.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                matchedHere = true;
                results.Add(new FindInCodebaseResultDto
                {
                    FilePath = relative,
                    LineNumber = lineNumber,
                    LineContent = line.Length > MaxLineChars ? line[..MaxLineChars] + "…" : line
                });
                // Reaching the limit marks the results truncated even if no further match would
                // have followed.
                if (results.Count >= MaxResults)
                {
                    truncated = true;
                    break;
                }
            }
            // Counts files with at least one match, not files searched.
            if (matchedHere) fileCount++;
        }

        string message;
        if (results.Count == 0)
            message = $"No matches found for '{query}'.";
        else if (truncated)
            message = $"Showing the first {results.Count} matches in {fileCount} file(s); narrow the query or the path to see the rest.";
        else
            message = $"Found {results.Count} match(es) in {fileCount} file(s).";
        return (results, message);
    }

    private static IEnumerable<string> EnumerateFiles(string directory)
    {
        // Subfolders are pushed in descending name order so they pop in ascending order, and each
        // folder's files come before its subfolders. Because the method yields lazily, the walk
        // stops as soon as SearchAsync breaks out of its loop.
        var pending = new Stack<string>();
        pending.Push(directory);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(current).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                yield return file;
            foreach (var sub in Directory.EnumerateDirectories(current).OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase))
            {
                // Directories that are links are not entered.
                if (SkippedDirectories.Contains(Path.GetFileName(sub)) || new DirectoryInfo(sub).LinkTarget is not null)
                    continue;
                pending.Push(sub);
            }
        }
    }

    /// <summary>
    /// A NUL byte in the first 8 KB marks a file as binary.
    /// </summary>
    private static async Task<bool> LooksBinaryAsync(string file)
    {
        var buffer = new byte[8192];
        await using var stream = File.OpenRead(file);
        // A single read may return fewer than 8192 bytes, and only the bytes actually read are
        // checked, so an empty file counts as text.
        var read = await stream.ReadAsync(buffer);
        return Array.IndexOf(buffer, (byte)0, 0, read) >= 0;
    }

    private static bool IsWithin(string path, string root)
    {
        // The comparison ignores case. Appending the separator after the root keeps a sibling such
        // as "C:\proj2" from matching the root "C:\proj".
        var trimmed = Path.TrimEndingDirectorySeparator(root);
        return string.Equals(path, trimmed, StringComparison.OrdinalIgnoreCase)
            || path.StartsWith(trimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
