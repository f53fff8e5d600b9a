/*
 * Produces the merged text and outcome for one design file by settling trivial cases in memory and
 * running git merge-file on temporary copies for the rest. Inputs are line-ending normalized first
 * so equality checks and merge output compare alike. The three versions go to files in a fresh
 * temp directory, which is deleted afterwards. Git's exit code and stdout decide between Accepted,
 * Merged and Conflict, and launch failures, timeouts and exit codes below 0 or at 128 and above
 * become InvalidOperationException.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Contracts.Domain.Enums;

namespace App.Local.Engines;

/// <summary>Three-way merge of design files with <c>git merge-file</c>, one file at a time.</summary>
public static class DesignMergeEngine
{
    /// <summary>
    /// Merges one file three ways with <c>git merge-file</c> — ours = the current file,
    /// ancestor = the design base, theirs = the design. When the design matches the current
    /// or the base file, the current file is kept. A non-zero exit below 128 is reported as
    /// <see cref="DesignMergeOutcome.Conflict" /> with the merged text, markers included.
    /// </summary>
    public static DesignFileMerge MergeFile(
        string path,
        string? current,
        string? baseContent,
        string? goalContent,
        bool favorGoal = false)
    {
        current = Normalize(current);
        baseContent = Normalize(baseContent);
        goalContent = Normalize(goalContent);
        // The design already equals the current file, so nothing needs merging.
        if (goalContent == current)
        {
            return new(path, DesignMergeOutcome.Built, current);
        }
        // The design made no change from the base, so the current file, including any local edits,
        // stands.
        if (goalContent == baseContent)
        {
            return new(path, DesignMergeOutcome.Built, current);
        }
        // The design deletes the file: removal is Remaining only when the current file is
        // unchanged from the base; an edited current file conflicts with the deletion.
        if (goalContent is null)
        {
            if (current is null)
            {
                return new(path, DesignMergeOutcome.Built, null);
            }
            return current == baseContent
                ? new(path, DesignMergeOutcome.Remaining, null)
                : new(path, DesignMergeOutcome.Conflict, current);
        }
        // The current file is gone while the design edited an existing file. When both current and
        // base are null, the merge runs with two empty files and yields the design text as Merged.
        if (current is null && baseContent is not null)
        {
            return new(path, DesignMergeOutcome.Conflict, null);
        }
        var temp = Path.Combine(Path.GetTempPath(), $"design-merge-{Guid.NewGuid():N}");
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(temp);
        }
        else
        {
            // On Unix the directory gets owner-only permissions.
            Directory.CreateDirectory(
                temp,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        try
        {
            var ours = Path.Combine(temp, "ours");
            var ancestor = Path.Combine(temp, "ancestor");
            var theirs = Path.Combine(temp, "theirs");
            // UTF-8 without a byte-order mark keeps BOM bytes out of the compared content; missing
            // versions are written as empty files.
            File.WriteAllText(ours, current ?? string.Empty, new UTF8Encoding(false));
            File.WriteAllText(ancestor, baseContent ?? string.Empty, new UTF8Encoding(false));
            File.WriteAllText(theirs, goalContent, new UTF8Encoding(false));
            var startInfo = new ProcessStartInfo("git")
            {
                WorkingDirectory = temp,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // The -p flag prints the result to stdout instead of overwriting ours, and the three
            // -L labels name the conflict markers in ours, ancestor, theirs order.
            foreach (
                var argument in
                    new[]
                    {
                        "merge-file",
                        "-p",
                        "-L", "main",
                        "-L", "design-base",
                        "-L", "design",
                    })
            {
                startInfo.ArgumentList.Add(argument);
            }
            if (favorGoal)
            {
                // The --theirs flag resolves conflicting hunks in favor of the design.
                startInfo.ArgumentList.Add("--theirs");
            }
            foreach (var argument in new[] { ours, ancestor, theirs })
            {
                startInfo.ArgumentList.Add(argument);
            }
            using var process = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Could not start git merge-file.");
            // Both streams are read asynchronously before waiting, so a full pipe buffer cannot
            // stall the process.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(30_000))
            {
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5_000);
                throw new InvalidOperationException("git merge-file timed out after 30 seconds.");
            }
            var merged = stdout.GetAwaiter().GetResult();
            var error = stderr.GetAwaiter().GetResult();
            // git merge-file exits with the conflict count (at most 127), so only negative or
            // larger codes are failures.
            if (process.ExitCode < 0 || process.ExitCode >= 128)
            {
                throw new InvalidOperationException(
                    $"git merge-file failed (exit {process.ExitCode}): {error}");
            }
            // Normalizing the output lets a clean merge identical to the current file report
            // Accepted.
            merged = Normalize(merged);
            return new(
                path,
                process.ExitCode == 0
                    ? merged == current ? DesignMergeOutcome.Accepted : DesignMergeOutcome.Merged
                    : DesignMergeOutcome.Conflict,
                merged);
        }
        catch (Win32Exception e)
        {
            // Process.Start throws Win32Exception when the git executable cannot be found or
            // launched.
            throw new InvalidOperationException("Could not start git merge-file.", e);
        }
        finally
        {
            try
            {
                Directory.Delete(temp, recursive: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Temp cleanup is best-effort.
            }
        }
    }

    /// <summary>
    /// CRLF is replaced before lone CR; reversed, "a\r\nb" would become "a\n\nb" instead of "a\nb".
    /// </summary>
    private static string? Normalize(string? value)
        => value?.Replace("\r\n", "\n").Replace('\r', '\n');
}
