/*
 * Wraps a local Git working copy for a task-branch workflow. It opens and creates task branches
 * against a remote, saves work as a commit plus push, merges a base branch in with conflict
 * markers left in files, reports conflicts, builds diffs against the fork point with the base
 * branch, and undoes changes. Most work goes through LibGit2Sharp, but status, unmerged paths,
 * attributes, merge abort and read-tree come from the git command line via RunGit, and its
 * porcelain output is trusted over LibGit2Sharp's conflict list. The public methods that return
 * LocalGitOperationResultDto run inside ExecuteStructured, which turns lock and untracked-file
 * failures into handled results and rethrows the rest. Each method opens its own Repository from
 * the path, so apart from the localizer factory no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Contracts.Domain.Enums;
using Contracts.Dto;
using Contracts.Dto.LocalGit;
using Contracts.Dto.Tasks;
using LibGit2Sharp;
using LibGit2Sharp.Handlers;
using App.Local.Utilities;
using App.Local.Utilities.I18n;

namespace App.Local.Accessors;

public partial class LocalGitRepositoryAccessor
{
    // Avoid trying to diff large/binary artifacts.
    private static readonly HashSet<string> DiffOmitFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "package-lock.json",
        "yarn.lock",
        "pnpm-lock.yaml",
        "bun.lockb",
        "composer.lock",
        "Gemfile.lock",
        "Pipfile.lock",
        "poetry.lock",
        "Cargo.lock"
    };

    /// <summary>
    /// Extensions are compared case-insensitively, so "logo.PNG" matches ".png". Besides trimming
    /// diff output, the same set excludes files from conflict-marker scans in
    /// GetPathsWithConflictMarkers and from the automatic recording of conflict resolutions.
    /// </summary>
    private static readonly HashSet<string> DiffOmitExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico", ".icns", ".webp", ".tiff",
        ".woff", ".woff2", ".ttf", ".otf", ".eot",
        ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz",
        ".mp3", ".wav", ".mp4", ".mov", ".avi",
        ".dll", ".exe", ".pdb", ".so", ".dylib", ".a", ".obj", ".class", ".jar",
        ".pdf", ".psd"
    };

    /// <summary>
    /// Size limit for the working-tree file, in bytes. A file strictly larger than 200,000 bytes
    /// gets an empty diff, while a file of exactly 200,000 bytes still shows its diff.
    /// </summary>
    private const long DiffOmitLargeFileThresholdBytes = 200_000;
    /// <summary>
    /// Patch length limit in characters, checked before the file size. A patch of 80,001 characters
    /// is dropped even when the file on disk is small.
    /// </summary>
    private const int DiffOmitLargePatchThresholdChars = 80_000;
    private readonly LocalizerFactory _localizerFactory;

    public LocalGitRepositoryAccessor(LocalizerFactory localizerFactory)
    {
        _localizerFactory = localizerFactory;
    }

    /// <summary>
    /// Creates a new localizer on every call. Methods call this once at their start and use that
    /// instance for all their messages.
    /// </summary>
    private ILocalizer CreateLocalizer()
    {
        return _localizerFactory.Create();
    }

    /// <summary>
    /// Returns true to blank out a file's diff, and runs the cheap checks first: exact lock-file
    /// name, binary or media extension, binary markers or oversize text in the patch, then size on
    /// disk. For example, "web/package-lock.json" stops at the name check, and "notes.txt" with a
    /// 90,000-character patch stops at the length check. A deleted file has no copy on disk, so
    /// only the first three checks can apply to it.
    /// </summary>
    private static bool ShouldOmitDiffContent(string repoPath, string relativePath, string patch)
    {
        var fileName = Path.GetFileName(relativePath);
        if (DiffOmitFileNames.Contains(fileName))
        {
            return true;
        }

        var ext = Path.GetExtension(relativePath);
        if (!string.IsNullOrWhiteSpace(ext) && DiffOmitExtensions.Contains(ext))
        {
            return true;
        }

        // Some patch representations include explicit binary markers
        if (!string.IsNullOrWhiteSpace(patch))
        {
            // Both phrases are searched anywhere in the patch text, case-insensitively, and not
            // only in its header lines.
            if (patch.Contains("GIT binary patch", StringComparison.OrdinalIgnoreCase)) return true;
            if (patch.Contains("Binary files", StringComparison.OrdinalIgnoreCase)) return true;

            if (patch.Length > DiffOmitLargePatchThresholdChars) return true;
        }

        // Only a file that exists is sized, so a deleted path never triggers the size rule.
        var fullPath = Path.Combine(repoPath, relativePath);
        if (File.Exists(fullPath))
        {
            var fi = new FileInfo(fullPath);
            if (fi.Length > DiffOmitLargeFileThresholdBytes) return true;
        }

        return false;
    }

    /// <summary>
    /// Builds the message as "CODE" or "CODE: detail", and StartSyncWithMain looks for the code
    /// inside Message, so the code text must stay in it unchanged. Example: ("GIT_MERGE_CONFLICTS",
    /// "Conflicted path(s): a.txt") gives "GIT_MERGE_CONFLICTS: Conflicted path(s): a.txt". A blank
    /// detail gives the bare code, and an inner exception is kept when one is passed.
    /// </summary>
    private static InvalidOperationException CreateGitFailure(string code, string? detail, Exception? inner = null)
    {
        var message = string.IsNullOrWhiteSpace(detail) ? code : $"{code}: {detail}";
        if (inner != null)
        {
            return new InvalidOperationException(message, inner);
        }

        return new InvalidOperationException(message);
    }

    /// <summary>
    /// Example: ["a.txt", "b/c.cs"] gives "Conflicted path(s): a.txt, b/c.cs". An empty list gives
    /// the fixed "could not be determined" text.
    /// </summary>
    private static string FormatConflictDetail(IReadOnlyList<string> paths)
        => paths.Count > 0
            ? $"Conflicted path(s): {string.Join(", ", paths)}"
            : "Conflicted path(s) could not be determined.";

    /// <summary>Lightweight check for text files that still contain Git conflict markers.</summary>
    private static bool FileContainsConflictMarkers(string fullPath)
    {
        // FileShare.ReadWrite lets the file be read while another process holds it open for
        // writing.
        using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Only the first 4096 bytes are sniffed. A NUL byte there marks the file as binary, and it
        // is then reported as having no markers.
        var buffer = new byte[4096];
        var read = fs.Read(buffer, 0, buffer.Length);
        for (var i = 0; i < read; i++)
        {
            if (buffer[i] == 0)
            {
                return false;
            }
        }

        // Rewinds after the sniff so the reader starts at byte 0. The StreamReader then honours a
        // byte-order mark if one is present.
        fs.Position = 0;
        using var reader = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        // The rule as coded: a line starting, after leading whitespace, with "<<<<<<< " or
        // ">>>>>>> " (each with a trailing space) sets a flag, and a set flag alone makes the
        // final result true. An exact "=======" line returns early once a flag is set. Example: a
        // file holding only ">>>>>>> theirs" returns true, while "<<<<<<<" with no following space
        // does not count.
        var sawOpenMarker = false;
        var sawSeparatorAfterOpen = false;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            var trimmed = line.TrimStart();
            if (!sawOpenMarker && trimmed.StartsWith("<<<<<<< ", StringComparison.Ordinal))
            {
                sawOpenMarker = true;
            }

            if (sawOpenMarker || sawSeparatorAfterOpen)
            {
                if (string.Equals(trimmed, "=======", StringComparison.Ordinal))
                {
                    return true;
                }
            }

            if (!sawSeparatorAfterOpen && trimmed.StartsWith(">>>>>>> ", StringComparison.Ordinal))
            {
                sawSeparatorAfterOpen = true;
            }

            if (sawOpenMarker && sawSeparatorAfterOpen)
            {
                return true;
            }
        }

        return sawOpenMarker || sawSeparatorAfterOpen;
    }

    /// <summary>
    /// Records conflict resolutions in the index for conflicted paths covered by the edited paths.
    /// Paths whose working-tree files still contain conflict markers are left unstaged.
    /// Returns a list of {Path, Reason} tuples for paths that could not be recorded.
    /// </summary>
    public IReadOnlyList<(string Path, string Reason)> RecordConflictResolutions(string repoPath, IEnumerable<string> editedPaths)
    {
        // Failures are collected, not thrown. A per-path staging error becomes a (path, message)
        // entry, and an outer error becomes one entry with an empty path. An invalid repository
        // returns an empty list, the same as full success.
        var freshFailures = new List<(string Path, string Reason)>();
        try
        {
            // Paths are trimmed, converted to forward slashes, stripped of any leading slash and
            // deduplicated case-insensitively. The matching below is still ordinal, so it is
            // case-sensitive.
            var normalized = NormalizePaths(editedPaths);
            if (!Repository.IsValid(repoPath))
            {
                return freshFailures;
            }

            using var repo = OpenRepository(repoPath);
            // Gathers every path named by any of the three stages. For a rename conflict each
            // distinct name is matched on its own.
            var conflictPaths = repo.Index.Conflicts
                .SelectMany(c => new[] { c.Ancestor?.Path, c.Ours?.Path, c.Theirs?.Path })
                .Where(p => p != null)
                .Cast<string>()
                .Distinct(StringComparer.Ordinal)
                .ToArray();

            // Example of the prefix rule: edited "src/" becomes "src" + "/", which covers
            // "src/foo.ts" but not "srcx/a.ts". An edited "src/foo.ts" covers only itself.
            foreach (var p in conflictPaths)
            {
                // Prefix-aware match: a directory passed as "src" should still cover "src/foo.ts".
                if (!normalized.Any(edited =>
                        p.Equals(edited, StringComparison.Ordinal)
                        || p.StartsWith(edited.TrimEnd('/') + "/", StringComparison.Ordinal)))
                {
                    continue;
                }

                try
                {
                    // Index paths use '/', so they are converted to the platform separator before
                    // disk checks.
                    var wt = Path.Combine(repoPath, p.Replace('/', Path.DirectorySeparatorChar));
                    // A path that is now a directory is skipped and is not reported as a failure.
                    if (Directory.Exists(wt))
                    {
                        continue;
                    }

                    // A missing working file passes this check and is staged, and staging a
                    // missing file records its removal as the resolution.
                    if (File.Exists(wt) && FileContainsConflictMarkers(wt))
                    {
                        // Staging it as-is would commit the markers.
                        continue;
                    }

                    // An empty ExplicitPathsOptions makes LibGit2Sharp fail on a path it cannot
                    // match, so such a path lands in the catch below as a failure.
                    Commands.Stage(repo, new[] { p }, new StageOptions
                    {
                        ExplicitPathsOptions = new ExplicitPathsOptions()
                    });
                }
                catch (Exception stageEx)
                {
                    Serilog.Log.Warning(stageEx, "Could not record conflict resolution for {Path}", p);
                    // The reason falls back to the exception type name when the message is blank.
                    freshFailures.Add((p, string.IsNullOrWhiteSpace(stageEx.Message) ? stageEx.GetType().Name : stageEx.Message));
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not record conflict resolutions after file edits");
            freshFailures.Add((string.Empty, string.IsNullOrWhiteSpace(ex.Message) ? ex.GetType().Name : ex.Message));
        }
        return freshFailures;
    }

    /// <summary>
    /// A prior Studio Checkout may have left merge conflicts in the working tree while the engineer resolved them
    /// outside Studio using other tools. Before Studio validates or commits, record those resolutions back into the
    /// index so the task branch can move forward without a false conflict block.
    /// Returns any conflict paths that were actually closed.
    /// </summary>
    private List<string> RecordConflictResolutionsMadeInWorkingTree(string repoPath, string branchName)
    {
        // Only paths whose conflict stages were actually replaced are listed. Every guard that
        // does not apply returns the empty list.
        var recordedPaths = new List<string>();
        try
        {
            if (!Repository.IsValid(repoPath))
            {
                return recordedPaths;
            }

            using var repo = OpenRepository(repoPath);
            // Acts only when HEAD is the named branch, so resolutions are never recorded on some
            // other checked-out branch.
            if (!string.Equals(repo.Head.FriendlyName, branchName, StringComparison.Ordinal))
            {
                return recordedPaths;
            }

            // Runs only with no operation or a plain merge in progress. Rebase, cherry-pick,
            // revert and similar states are left alone.
            if (repo.Info.CurrentOperation != CurrentOperation.None
                && repo.Info.CurrentOperation != CurrentOperation.Merge)
            {
                return recordedPaths;
            }

            // Candidates are gathered first and written only after the attribute check, so each
            // path is either fully replaced or left untouched.
            var resolvablePaths = new List<(string Path, Mode Mode, Blob Blob)>();
            foreach (var conflict in repo.Index.Conflicts)
            {
                if (conflict.Ours == null || conflict.Theirs == null)
                {
                    // Delete/modify conflicts keep a stage entry even after the working tree is resolved.
                    continue;
                }

                var p = conflict.Ours.Path;
                if (!string.Equals(p, conflict.Theirs.Path, StringComparison.Ordinal))
                {
                    // Renames need Git's rename conflict index; do not collapse them automatically.
                    continue;
                }

                // When an ancestor stage exists it must name the same path as the other two sides.
                if (conflict.Ancestor != null && !string.Equals(p, conflict.Ancestor.Path, StringComparison.Ordinal))
                {
                    continue;
                }

                if (conflict.Ours.Mode != conflict.Theirs.Mode)
                {
                    // Mode changes such as normal file to symlink need an explicit engineer resolution.
                    continue;
                }

                // Only regular and executable files qualify. Symlinks and submodule entries are
                // skipped.
                if (conflict.Ours.Mode != Mode.NonExecutableFile
                    && conflict.Ours.Mode != Mode.ExecutableFile)
                {
                    continue;
                }

                // A side whose blob cannot be found, or that libgit2 classes as binary, stops
                // automatic recording for that path.
                var ours = repo.Lookup<Blob>(conflict.Ours.Id);
                var theirs = repo.Lookup<Blob>(conflict.Theirs.Id);
                if (ours == null || theirs == null || ours.IsBinary || theirs.IsBinary)
                {
                    continue;
                }

                // A missing ancestor blob counts as binary here through "?? true", so it also
                // blocks recording.
                if (conflict.Ancestor != null && (repo.Lookup<Blob>(conflict.Ancestor.Id)?.IsBinary ?? true))
                {
                    continue;
                }

                var extension = Path.GetExtension(p);
                if (!string.IsNullOrWhiteSpace(extension) && DiffOmitExtensions.Contains(extension))
                {
                    continue;
                }

                var workingTree = Path.Combine(repoPath, p.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(workingTree))
                {
                    continue;
                }

                // The whole file is read once. The same bytes feed the marker check and the new
                // blob, so both see one snapshot.
                var workingBytes = File.ReadAllBytes(workingTree);
                if (!IsMarkerFreeText(workingBytes, ours, theirs))
                {
                    continue;
                }

                using var workingStream = new MemoryStream(workingBytes, writable: false);
                // CreateBlob with a path applies that path's filters, such as line-ending
                // conversion, so the id matches what staging the file would produce. The blob is
                // written to the object database even when the path is skipped below.
                var fresh = repo.ObjectDatabase.CreateBlob(workingStream, p);
                // A working file identical to one side of the conflict is not recorded here.
                if (fresh.Id == ours.Id || fresh.Id == theirs.Id)
                {
                    continue;
                }

                resolvablePaths.Add((p, conflict.Ours.Mode, fresh));
            }

            if (resolvablePaths.Count == 0)
            {
                return recordedPaths;
            }

            // One git check-attr call covers all candidates. Paths with a custom merge driver or a
            // non-default marker size drop out.
            var plainTextPaths = GetPathsMergedAsPlainText(repoPath, resolvablePaths.Select(c => c.Path).ToList());

            foreach (var (p, mode, blob) in resolvablePaths.Where(c => plainTextPaths.Contains(c.Path)))
            {
                // Removing the path clears all of its conflict stages. Add then inserts a single
                // stage-0 entry holding the working-tree blob and the mode both sides shared.
                repo.Index.Remove(p);
                repo.Index.Add(blob, p, mode);
                recordedPaths.Add(p);
            }

            if (recordedPaths.Count > 0)
            {
                // Index changes reach disk only through Write, so nothing is persisted when no
                // path qualified.
                repo.Index.Write();
                Serilog.Log.Information(
                    "Recorded conflict resolution(s) made outside Studio: {Paths}",
                    string.Join(", ", recordedPaths));
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not check for conflict resolutions made outside Studio");
            // Any exception empties the result, so callers never see a partial list of recorded
            // paths.
            recordedPaths.Clear();
        }

        return recordedPaths;
    }

    public List<string> GetConflictedPathsNotMergedByStudio(string repoPath)
    {
        // Lists conflicted files that have a binary side and whose working copy is still
        // byte-for-byte our version, meaning files the automatic merge could not combine and
        // nobody has replaced. Conflicts missing a side, or spanning two paths, are skipped. A
        // missing theirs or ancestor blob counts as binary, while a conflict with no ancestor
        // counts as text on that side.
        var paths = new List<string>();

        try
        {
            if (!Repository.IsValid(repoPath))
            {
                return paths;
            }

            using var repo = OpenRepository(repoPath);
            foreach (var conflict in repo.Index.Conflicts)
            {
                if (conflict.Ours == null || conflict.Theirs == null || !string.Equals(conflict.Ours.Path, conflict.Theirs.Path, StringComparison.Ordinal))
                {
                    continue;
                }

                var ours = repo.Lookup<Blob>(conflict.Ours.Id);
                var theirsIsBinary = repo.Lookup<Blob>(conflict.Theirs.Id)?.IsBinary ?? true;
                var ancestorIsBinary = conflict.Ancestor != null
                    ? repo.Lookup<Blob>(conflict.Ancestor.Id)?.IsBinary ?? true
                    : false;
                var hasBinarySide = ours == null || ours.IsBinary || theirsIsBinary || ancestorIsBinary;
                if (ours == null || !hasBinarySide)
                {
                    continue;
                }

                var workingPath = Path.Combine(repoPath, conflict.Ours.Path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(workingPath))
                {
                    continue;
                }

                // The working file goes through the same path filters as a staged file, so an
                // unchanged checkout hashes to our blob's id.
                using var workingStream = new MemoryStream(File.ReadAllBytes(workingPath), writable: false);
                var fresh = repo.ObjectDatabase.CreateBlob(workingStream, conflict.Ours.Path);
                if (fresh.Id == ours.Id)
                {
                    paths.Add(conflict.Ours.Path);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Could not check for conflicted files Studio could not merge");
        }

        // Errors are logged, and the paths found so far are still returned, normalized and sorted.
        return NormalizePaths(paths);
    }

    private static bool IsMarkerFreeText(byte[] bytes, Blob ours, Blob theirs)
    {
        // Only accept tracked marker lines that already existed in one side of the conflict. This lets an engineer edit
        // the text normally while still refusing to strip a real Git conflict marker out of the index.
        if (Array.IndexOf(bytes, (byte)0) >= 0)
        {
            // A NUL byte anywhere in the content means it is not treated as text.
            return false;
        }

        // The set of lines from both sides is built only on the first marker-like line, so files
        // without such lines never decode either blob. Example: a working file with a line
        // "=======" that already appears in theirs passes, while "<<<<<<< HEAD" found in neither
        // side fails.
        HashSet<string>? knownMarkerLines = null;
        using var reader = new StreamReader(new MemoryStream(bytes, writable: false), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (!LooksLikeConflictMarker(line))
            {
                continue;
            }

            knownMarkerLines ??= ReadLines(ours.GetContentText())
                .Concat(ReadLines(theirs.GetContentText()))
                .ToHashSet(StringComparer.Ordinal);
            // The comparison is exact and ordinal on the untrimmed line, so a known marker line
            // with different indentation is rejected.
            if (!knownMarkerLines.Contains(line))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Trims both ends, then accepts a prefix of seven '&lt;', '&gt;' or '|', or a line made only
    /// of at least seven '='. "  ========  " counts, but "==== title" does not.
    /// </summary>
    private static bool LooksLikeConflictMarker(string line)
    {
        var trimmed = line.Trim();
        return trimmed.StartsWith("<<<<<<<", StringComparison.Ordinal)
            || trimmed.StartsWith(">>>>>>>", StringComparison.Ordinal)
            || trimmed.StartsWith("|||||||", StringComparison.Ordinal)
            || (trimmed.Length >= 7 && trimmed.All(ch => ch == '='));
    }

    /// <summary>
    /// A lazy iterator. The StringReader is disposed when enumeration finishes or is abandoned.
    /// </summary>
    private static IEnumerable<string> ReadLines(string text)
    {
        using var reader = new StringReader(text);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            yield return line;
        }
    }

    /// <summary>
    /// Keeps paths whose merge attribute is unspecified, set or text and whose conflict-marker-size
    /// is unspecified or 7. These are the settings under which Git's built-in text merge with its
    /// default seven-character markers applies.
    /// </summary>
    private static HashSet<string> GetPathsMergedAsPlainText(string repoPath, IReadOnlyList<string> paths)
    {
        // Each path is wrapped in quotes with embedded quotes escaped, because RunGit passes all
        // arguments as one command-line string.
        var pathArgs = string.Join(" ", paths.Select(p => "\"" + p.Replace("\"", "\\\"") + "\""));
        var raw = RunGit(repoPath, $"check-attr -z merge conflict-marker-size -- {pathArgs}");
        // With -z, check-attr prints path, attribute and value each followed by NUL. The split
        // therefore yields triples plus one empty trailing token, which the i + 2 bound skips.
        var tokens = raw.Split('\0');
        var countsByPath = new Dictionary<string, int>(StringComparer.Ordinal);

        for (var i = 0; i + 2 < tokens.Length; i += 3)
        {
            // Output paths are normalized to '/' so they match the index paths used as lookup keys
            // by callers.
            var path = tokens[i].Replace('\\', '/');
            var attribute = tokens[i + 1];
            var value = tokens[i + 2];
            var isPlainTextAttr =
                (attribute == "merge" && (value == "unspecified" || value == "set" || value == "text")) ||
                (attribute == "conflict-marker-size" && (value == "unspecified" || value == "7"));
            // Each plain-text attribute adds one, so a path reaches 2 only when both pass.
            // Example: "a.txt" with unspecified/unspecified scores 2 and is kept, while "b.bin"
            // with merge=binary and an unspecified size scores 1 and is dropped.
            countsByPath[path] = countsByPath.GetValueOrDefault(path) + (isPlainTextAttr ? 1 : 0);
        }

        return countsByPath
            .Where(entry => entry.Value == 2)
            .Select(entry => entry.Key)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Snapshot of the HEAD name and the conflict flags, taken by GetRepoState. It is a copy, so
    /// callers read it again after any step that can change the repository.
    /// </summary>
    private readonly record struct RepoState(
        string CurrentBranch,
        bool IsDirty,
        bool HasUnmergedEntries,
        bool MergeInProgress,
        bool RebaseInProgress);

    public sealed partial class DeploymentBuildCheckout : IDisposable
    {
        /// <summary>
        /// Evaluated once per instance. It is a new folder under the system temp directory named
        /// with a 32-hex-digit GUID, so separate build checkouts do not share a path.
        /// </summary>
        public string RepoPath { get; } = Path.Combine(
            Path.GetTempPath(),
            "rIDE",
            $"desktop-build-{Guid.NewGuid():N}");
    }

    /// <summary>
    /// Dirty includes untracked files. Unmerged state comes from git status porcelain and falls
    /// back to LibGit2Sharp's conflict list only when that git call throws. The rebase flag covers
    /// all three rebase operation kinds.
    /// </summary>
    private RepoState GetRepoState(string repoPath)
    {
        using var repo = OpenRepository(repoPath);
        var status = repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true });
        var isDirty = status.IsDirty || status.Untracked.Any();

        bool hasUnmergedEntries = false;
        try
        {
            // Prefer Git's definition (`git status --porcelain`) because LibGit2Sharp's Conflicts can lag behind
            // after manual resolution.
            hasUnmergedEntries = GetUnmergedPathsFromGitStatus(repoPath).Count > 0;
        }
        catch
        {
            hasUnmergedEntries = repo.Index.Conflicts.Any();
        }

        var mergeInProgress = repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge);
        var rebaseInProgress = repo.Info.CurrentOperation.HasFlag(CurrentOperation.Rebase) ||
                               repo.Info.CurrentOperation.HasFlag(CurrentOperation.RebaseInteractive) ||
                               repo.Info.CurrentOperation.HasFlag(CurrentOperation.RebaseMerge);

        return new RepoState(repo.Head.FriendlyName, isDirty, hasUnmergedEntries, mergeInProgress, rebaseInProgress);
    }

    /// <summary>
    /// The returned bool is true when the operation is blocked, with a failure saying why; (false,
    /// null) means proceed. Checks run in this order: rebase in progress, unmerged entries, then a
    /// merge whose paths are all resolved. In that last case, files still holding marker lines
    /// block; otherwise the merge is committed and the state re-read, and if a merge is still
    /// pending an exception is thrown instead of a failure being returned.
    /// </summary>
    private (bool ok, GitFailureInfoDto? failure) EnsureNoBlockingConflictsOrReturnFailure(string repoPath,
        string operation)
    {
        var t = CreateLocalizer();
        var state = GetRepoState(repoPath);
        if (state.RebaseInProgress)
        {
            return (true, new GitFailureInfoDto
            {
                Kind = GitFailureKind.RebaseInProgress,
                Message = string.Format(
                    t.T(LocalStringKey.Git_RebaseInProgressCannotContinueOperation),
                    operation),
                DiagnosticDetails = "Rebase in progress"
            });
        }

        if (state.HasUnmergedEntries)
        {
            return (true, new GitFailureInfoDto
            {
                Kind = GitFailureKind.Conflicts,
                Message = string.Format(
                    t.T(LocalStringKey.Git_MergeConflictsMustBeResolved),
                    operation),
                DiagnosticDetails = $"operation={operation}; mergeInProgress={state.MergeInProgress}; branch={state.CurrentBranch}"
            });
        }

        // Reached only with no unmerged entries, so a merge here has every path resolved in the
        // index and only lacks its commit.
        if (state.MergeInProgress && !state.HasUnmergedEntries)
        {
            var markerPaths = GetModifiedPathsWithConflictMarkers(repoPath);
            if (markerPaths.Count > 0)
            {
                return (true, new GitFailureInfoDto
                {
                    Kind = GitFailureKind.Conflicts,
                    Message = string.Format(
                        t.T(LocalStringKey.Git_FailureCodeWithDetails),
                        "GIT_MERGE_CONFLICTS",
                        FormatConflictDetail(markerPaths)),
                    DiagnosticDetails = $"operation={operation}; mergeFinalizeBlockedByMarkers=true; branch={state.CurrentBranch}"
                });
            }

            // Errors in the finalize attempt are swallowed. The state re-read below is what
            // decides success.
            TryFinalizeMergeCommit(repoPath, operation, state.CurrentBranch);
            state = GetRepoState(repoPath);
            if (state.MergeInProgress)
            {
                throw new InvalidOperationException("The resolved merge could not be committed. Retry after correcting the Git error.");
            }
        }

        return (false, null);
    }

    /// <summary>
    /// Commits the pending merge with the fixed signature from CreateSignature and a UTC timestamp
    /// in the message. AllowEmptyCommit lets a merge whose result equals HEAD still be committed.
    /// Returns quietly when no merge is in progress or when the commit throws.
    /// </summary>
    private void TryFinalizeMergeCommit(string repoPath, string operation, string currentBranch)
    {
        try
        {
            using var repo = OpenRepository(repoPath);
            if (!repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge))
            {
                return;
            }

            var sig = CreateSignature();
            repo.Commit(
                $"Finalize merge ({operation}) [{currentBranch}] {DateTime.UtcNow:yyyyMMdd-HHmmss}",
                sig,
                sig,
                new CommitOptions { AllowEmptyCommit = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Retries only when checkout fails while a merge is in progress. The merge is aborted on the
    /// git command line, a new Repository is opened so it sees the aborted state, and the target
    /// branch is looked up again by name. Failures outside a merge propagate unchanged.
    /// </summary>
    private void CheckoutWithAbortMergeRetry(string repoPath, Repository repo, Branch target, string operation)
    {
        var t = CreateLocalizer();
        try
        {
            Commands.Checkout(repo, target);
        }
        catch (Exception checkoutEx) when (repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge))
        {
            Serilog.Log.Warning(checkoutEx, "Checkout failed during {Operation} while merge in progress; aborting merge and retrying checkout.", operation);
            AbortMerge(repoPath);

            using var repo2 = OpenRepository(repoPath);
            var targetRef = repo2.Branches[target.FriendlyName]
                ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_BranchNotFoundAfterAbort), target.FriendlyName));
            Commands.Checkout(repo2, targetRef);
        }
    }

    /// <summary>
    /// Abort errors are logged and not thrown, so the handled failure result built by the caller is
    /// still returned.
    /// </summary>
    private void TryCleanupAfterFailure(string repoPath, string operation)
    {
        try
        {
            // Always attempt to abort merge so we can reuse the repo next time.
            AbortMerge(repoPath);
        }
        catch (Exception cleanupEx)
        {
            Serilog.Log.Error(cleanupEx, "Cleanup after failure failed during {Operation}", operation);
        }
    }

    private static bool IsFileLockOrAccessDenied(Exception ex)
    {
        // Covers common Windows "file locked / access denied" cases.
        var msg = (ex.Message ?? string.Empty).ToLowerInvariant();
        // Substring tests on the lowercased message, so wording from LibGit2Sharp, the git CLI and
        // the operating system can all match. Example: "The process cannot access the file because
        // it is being used by another process" contains "used by another process".
        return msg.Contains("used by another process")
               || msg.Contains("could not rmdir")
               || msg.Contains("index.lock")
               || msg.Contains("lockedfileexception")
               || msg.Contains("git_directory_in_use")
               || msg.Contains("access is denied")
               || msg.Contains("permission denied");
    }

    /// <summary>
    /// Does nothing unless LibGit2Sharp reports a merge in progress. It then runs git merge
    /// --abort, treats the two "nothing to abort" messages as success and rethrows other failures.
    /// </summary>
    private void AbortMerge(string repoPath)
    {
        using var repo = OpenRepository(repoPath);
        if (!repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge))
        {
            return;
        }

        // Best-effort: if there's no merge to abort, just proceed.
        try
        {
            RunGit(repoPath, "merge --abort");
        }
        catch (Exception ex)
        {
            var msg = ex.Message ?? string.Empty;
            if (msg.Contains("There is no merge to abort", StringComparison.OrdinalIgnoreCase) ||
                msg.Contains("MERGE_HEAD missing", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            throw;
        }
    }

    /// <summary>
    /// A completed result with no commit SHA. A null message becomes an empty string.
    /// </summary>
    private static LocalGitOperationResultDto SuccessResult(string? userMessage = null) =>
        new()
        {
            Success = true,
            Kind = LocalGitOperationResultKind.Completed,
            UserMessage = userMessage ?? string.Empty,
            CommitSha = null
        };

    /// <summary>
    /// The guidance text is both the user message and Failure.UserGuidance. The raw exception text
    /// goes only into DiagnosticDetails.
    /// </summary>
    private static LocalGitOperationResultDto HandledFailureResult(
        LocalGitFailureKind kind,
        string userGuidance,
        string diagnostic) =>
        new()
        {
            Success = false,
            Kind = LocalGitOperationResultKind.HandledFailure,
            UserMessage = userGuidance,
            CommitSha = null,
            Failure = new LocalGitFailureDto
            {
                FailureKind = kind,
                UserGuidance = userGuidance,
                DiagnosticDetails = diagnostic
            }
        };

    /// <summary>
    /// Used when conflicts need a person to resolve them. The report is attached unchanged, and
    /// callers may set CtaKind afterwards.
    /// </summary>
    private static LocalGitOperationResultDto ConflictResult(LocalGitConflictReportDto report, string userMessage) =>
        new()
        {
            Success = false,
            Kind = LocalGitOperationResultKind.ConflictRequiresEngineerWork,
            UserMessage = userMessage,
            CommitSha = null,
            Conflict = report
        };

    /// <summary>
    /// Appends one localized sentence per file to the message, separated by single spaces. With no
    /// files the message comes back unchanged.
    /// </summary>
    private static string WithFilesNotMergedByStudio(ILocalizer t, string message, IEnumerable<string> notMerged)
        => string.Join(
            " ",
            new[] { message }.Concat(notMerged.Select(p => string.Format(t.T(LocalStringKey.Git_FileNotMergedByStudio), p))));

    private static string WithFilesStillInConflict(
        ILocalizer t,
        string message,
        LocalGitConflictReportDto report)
    {
        // Files may be null. Blank and duplicate paths are dropped first, and when none remain the
        // message is returned as is. Example: files a.txt, a.txt and b.txt append one sentence
        // naming "a.txt, b.txt".
        var paths = (report.Files ?? new List<LocalGitConflictFileDto>())
            .Select(f => f.Path)
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        return paths.Count == 0
            ? message
            : $"{message} {string.Format(t.T(LocalStringKey.Git_FilesStillInConflict), string.Join(", ", paths))}";
    }

    /// <summary>Path → stage1 / stage2 / stage3 presence, matching <c>git ls-files -u</c> rows.</summary>
    private static Dictionary<string, (bool Stage1, bool Stage2, bool Stage3)> GetUnmergedStagePresenceByPath(string repoPath)
    {
        // Each ls-files -u row is "mode sha stage<TAB>path". Rows with fewer than four fields or a
        // non-numeric stage are skipped, and the last field is taken as the path. Keys are
        // case-insensitive. Example: stage-1 and stage-2 rows for "src/a.cs" produce (true, true,
        // false).
        var output = RunGit(repoPath, "ls-files -u");
        var byPath = new Dictionary<string, (bool Stage1, bool Stage2, bool Stage3)>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = rawLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 4)
            {
                continue;
            }

            var stage = parts[2];
            var path = parts[^1].Replace('\\', '/').TrimStart('/');
            if (!int.TryParse(stage, out var stageNum))
            {
                continue;
            }

            if (!byPath.TryGetValue(path, out var flags))
            {
                flags = (false, false, false);
            }

            // Stage 1 is the common ancestor, 2 is ours and 3 is theirs. Any other number leaves
            // the flags as they were.
            flags = stageNum switch
            {
                1 => (true, flags.Stage2, flags.Stage3),
                2 => (flags.Stage1, true, flags.Stage3),
                3 => (flags.Stage1, flags.Stage2, true),
                _ => flags
            };

            byPath[path] = flags;
        }

        return byPath;
    }

    /// <summary>
    /// The kind is MergeConflicts when a merge is in progress or unmerged entries exist, and
    /// MarkerConflicts otherwise. The file list is the union of unmerged paths and modified files
    /// with marker lines. The two git queries fall back to empty on failure, but the marker scan
    /// runs without a catch, so its errors propagate.
    /// </summary>
    private LocalGitConflictReportDto BuildConflictReport(
        string repoPath,
        string operation,
        string branchName,
        string? mergeTarget = null)
    {
        var state = GetRepoState(repoPath);
        var type = state.MergeInProgress || state.HasUnmergedEntries
            ? LocalGitConflictKind.MergeConflicts
            : LocalGitConflictKind.MarkerConflicts;

        var unmergedPaths = new List<string>();
        try { unmergedPaths = GetUnmergedPathsFromGitStatus(repoPath); } catch { }

        var stagePresenceByPath = new Dictionary<string, (bool Stage1, bool Stage2, bool Stage3)>(StringComparer.OrdinalIgnoreCase);
        try { stagePresenceByPath = GetUnmergedStagePresenceByPath(repoPath); } catch { }

        var markerPaths = GetModifiedPathsWithConflictMarkers(repoPath);
        var pathsAll = unmergedPaths.Concat(markerPaths).Distinct(StringComparer.Ordinal);
        var conflictFiles = new List<LocalGitConflictFileDto>();
        foreach (var p in pathsAll)
        {
            // Paths found only by the marker scan have no stage rows, so TryGetValue leaves all
            // three flags false.
            stagePresenceByPath.TryGetValue(p, out var presence);
            conflictFiles.Add(new LocalGitConflictFileDto
            {
                Path = p,
                // Only paths and stage presence are known here.
                ConflictType = "Unknown",
                HasStage1 = presence.Stage1,
                HasStage2 = presence.Stage2,
                HasStage3 = presence.Stage3,
                Hunks = new()
            });
        }

        return new LocalGitConflictReportDto
        {
            Kind = type,
            Operation = operation,
            BranchName = state.CurrentBranch,
            MergeTarget = mergeTarget,
            HasUnmergedEntries = unmergedPaths.Count > 0,
            Files = conflictFiles
        };
    }

    /// <summary>
    /// Runs the action and maps its failures. An "untracked file would be overwritten" failure gets
    /// one retry after the named untracked files are deleted. After that, lock or access-denied
    /// failures abort any merge and return FilesInUse, untracked blocks return their own handled
    /// failure, and network, remote/auth and all other failures are logged and rethrown. Conflict
    /// outcomes are not handled here; actions return them as ConflictResult themselves.
    /// </summary>
    private LocalGitOperationResultDto ExecuteStructured(
        string repoPath,
        string operation,
        Func<LocalGitOperationResultDto> action)
    {
        try
        {
            return action();
        }
        catch (Exception ex)
        {
            var kind = GitFailureDetector.DetectKind(ex);
            if (kind == GitFailureKind.UntrackedBlocksOperation &&
                TryDeleteUntrackedFilesBlockingOperation(repoPath, ex))
            {
                try
                {
                    return action();
                }
                catch (Exception retryEx)
                {
                    ex = retryEx;
                    kind = GitFailureDetector.DetectKind(retryEx);
                }
            }

            if (kind == GitFailureKind.FilesInUse || IsFileLockOrAccessDenied(ex))
            {
                TryCleanupAfterFailure(repoPath, operation);
                return HandledFailureResult(
                    LocalGitFailureKind.FilesInUse,
                    "Project files are in use by another program. Close any editors, terminals, dev servers, or file explorers using this project, then try again.",
                    ex.Message ?? string.Empty);
            }

            if (kind == GitFailureKind.UntrackedBlocksOperation)
            {
                return HandledFailureResult(
                    LocalGitFailureKind.UntrackedBlocksOperation,
                    "Untracked files are blocking this operation. Please delete or move those files (or add/commit them), then try again.",
                    ex.Message ?? string.Empty);
            }

            if (GitFailureDetector.IsNetworkFailure(ex))
            {
                Serilog.Log.Warning(ex, "Git network failure during {Operation}: {Message}", operation,
                    ex.GetBaseException().Message);
                throw;
            }

            if (kind == GitFailureKind.RemoteOrAuthentication)
            {
                Serilog.Log.Warning("Git authentication or remote failure during {Operation}: {Message}", operation,
                    ex.GetBaseException().Message);
                throw;
            }

            Serilog.Log.Error(ex, "Unhandled git failure during {Operation}", operation);
            throw;
        }
    }

    /// <summary>
    /// Running the abort through ExecuteStructured turns a locked index into a FilesInUse result
    /// instead of an exception.
    /// </summary>
    public LocalGitOperationResultDto AbortMergeResult(string repoPath) =>
        ExecuteStructured(
            repoPath,
            "AbortMerge",
            () =>
            {
                AbortMerge(repoPath);
                return SuccessResult();
            });

    /// <summary>
    /// Checks for marker lines first, so marker files give a conflict result instead of the
    /// GIT_MERGE_CONFLICTS exception that CheckoutMainAtRemoteHead would throw.
    /// </summary>
    public LocalGitOperationResultDto CheckoutMainAtRemoteHeadResult(
        string repoPath,
        string userName,
        string userPassword,
        string remoteName = "origin")
    {
        var t = CreateLocalizer();
        return ExecuteStructured(
            repoPath,
            "CheckoutMainAtRemoteHead",
            () =>
            {
                var conflictPaths = GetModifiedPathsWithConflictMarkers(repoPath);
                if (conflictPaths.Count > 0)
                {
                    var currentBranchInner = "(unknown)";
                    try { currentBranchInner = GetCurrentBranch(repoPath); } catch { }
                    var reportInner = BuildConflictReport(
                        repoPath,
                        "CheckoutMainAtRemoteHead",
                        currentBranchInner,
                        mergeTarget: "origin/main");
                    return ConflictResult(
                        reportInner,
                        t.T(LocalStringKey.Git_UnresolvedConflictsReturnToTask));
                }

                CheckoutMainAtRemoteHead(repoPath, userName, userPassword, remoteName);
                return SuccessResult(t.T(LocalStringKey.Git_CheckedOutLatestMain));
            });
    }

    /// <summary>
    /// Checks the blocking state before calling OpenBranch and turns a block into a conflict
    /// report. The message depends on whether the block was a rebase; any other block uses the
    /// in-progress merge text. A Conflicts failure from OpenBranch also becomes a conflict report,
    /// and any other failure is thrown so ExecuteStructured classifies it.
    /// </summary>
    public LocalGitOperationResultDto OpenBranchResult(
        string repoPath,
        string branchName,
        string userName,
        string userPassword,
        string stashMarker,
        string remoteName = "origin",
        string baseBranchName = "main")
    {
        var t = CreateLocalizer();
        return ExecuteStructured(
            repoPath,
            "OpenBranch",
            () =>
            {
                var (ok, failure) = EnsureNoBlockingConflictsOrReturnFailure(repoPath, "OpenBranch");
                // ok is true when the repository is blocked.
                if (ok)
                {
                    var repoState = GetRepoState(repoPath);
                    var reportInner = BuildConflictReport(
                        repoPath,
                        "OpenBranch",
                        repoState.CurrentBranch,
                        mergeTarget: $"{remoteName}/{branchName}");
                    var msgInner = failure?.Kind == GitFailureKind.RebaseInProgress
                        ? t.T(LocalStringKey.Git_RebaseInProgressCompleteOrAbort)
                        : t.T(LocalStringKey.Git_InProgressMergeResolveFirst);
                    var result = ConflictResult(reportInner, msgInner);
                    result.CtaKind = GitCheckoutBlockedCtaKind.TakeMyConflictedWork;
                    return result;
                }

                // OpenBranch repeats the blocking check itself. It normally passes here, because
                // the first check already committed any fully resolved merge.
                var checkoutResult = OpenBranch(repoPath, branchName, userName, userPassword, stashMarker, remoteName, baseBranchName);
                if (checkoutResult.Success)
                {
                    return SuccessResult();
                }

                if (checkoutResult.Failure?.Kind == GitFailureKind.Conflicts)
                {
                    var report = BuildConflictReport(
                        repoPath,
                        "OpenBranch",
                        branchName,
                        mergeTarget: $"{remoteName}/{branchName}");
                    var result = ConflictResult(
                        report,
                        t.T(LocalStringKey.Git_ConflictingUpdatesResolveThenRetry));
                    result.CtaKind = GitCheckoutBlockedCtaKind.TakeMyConflictedWork;
                    return result;
                }

                throw new InvalidOperationException(checkoutResult.Failure?.Message ?? checkoutResult.Message);
            });
    }

    /// <summary>
    /// Argument checks run before ExecuteStructured, so they throw instead of producing a result.
    /// Inside, the steps are: record conflicts already fixed in files, switch to and update the
    /// branch through OpenBranch (which first commits pending work as a WIP commit), stage
    /// everything, refuse if marker lines remain, then commit, push to origin and set upstream
    /// tracking.
    /// </summary>
    public LocalGitOperationResultDto SaveBranchResult(LocalGitSaveBranchRequestDto request)
    {
        var t = CreateLocalizer();
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.RepoPath))
        {
            throw new ArgumentException(t.T(LocalStringKey.Git_RepoPathRequired));
        }

        if (string.IsNullOrWhiteSpace(request.BranchName))
        {
            throw new ArgumentException(t.T(LocalStringKey.Git_BranchNameRequired));
        }

        return ExecuteStructured(
            request.RepoPath,
            "SaveBranch",
            () =>
            {
                // Runs first, so conflicts already fixed in the working tree are written to the
                // index before OpenBranch's blocking check would report them.
                RecordConflictResolutionsMadeInWorkingTree(request.RepoPath, request.BranchName);

                var checkoutResult = OpenBranch(
                    request.RepoPath,
                    request.BranchName,
                    request.GiteaUsername,
                    request.GiteaPassword,
                    request.StashMarker,
                    "origin",
                    "main");
                if (!checkoutResult.Success)
                {
                    if (checkoutResult.Failure?.Kind == GitFailureKind.Conflicts)
                    {
                        var report = BuildConflictReport(
                            request.RepoPath,
                            "SaveBranch",
                            request.BranchName,
                            mergeTarget: $"origin/{request.BranchName}");

                        // notMerged holds binary conflicts still at our version.
                        // hasAnotherConflict tells whether the report also lists other files,
                        // which adds the request for an engineer to save fixed files.
                        var notMerged = GetConflictedPathsNotMergedByStudio(request.RepoPath);
                        var message = WithFilesNotMergedByStudio(
                            t,
                            t.T(LocalStringKey.Git_ConflictsMustBeResolvedBeforeSave),
                            notMerged);
                        var hasAnotherConflict = report.Files.Any(f =>
                            !notMerged.Contains(f.Path, StringComparer.Ordinal));
                        if (hasAnotherConflict)
                        {
                            message = $"{message} {t.T(LocalStringKey.Git_AskEngineerToSaveFixedFiles)}";
                        }

                        message = WithFilesStillInConflict(t, message, report);
                        return ConflictResult(report, message);
                    }

                    throw new InvalidOperationException(
                        checkoutResult.Failure?.Message ?? checkoutResult.Message);
                }

                StageAll(request.RepoPath);

                // The marker scan after staging covers every changed file, including new ones. Any
                // hit returns before the commit, and the staged state stays in place.
                var markerPaths = GetModifiedPathsWithConflictMarkers(request.RepoPath);
                if (markerPaths.Count > 0)
                {
                    var report = BuildConflictReport(request.RepoPath, "SaveBranch", request.BranchName);
                    var messageWhenMarkersFound = WithFilesStillInConflict(
                        t,
                        t.T(LocalStringKey.Git_ConflictMarkersFoundResolveBeforeSave),
                        report);
                    var result = ConflictResult(report, messageWhenMarkersFound);
                    result.CtaKind = GitCheckoutBlockedCtaKind.TakeMyConflictedWork;
                    return result;
                }

                // Commit returns null when nothing changed. Push and tracking still run, so an
                // existing local commit is still published.
                var commitSha = Commit(request.RepoPath, request.CommitMessage, request.AuthorName, request.AuthorEmail);
                Push(request.RepoPath, request.BranchName, request.GiteaUsername, request.GiteaPassword);
                SetTracking(request.RepoPath, request.BranchName, $"origin/{request.BranchName}");

                var userMessage = commitSha is null
                    ? t.T(LocalStringKey.Git_NoChangesToCommit)
                    : t.T(LocalStringKey.Git_ChangesCommittedAndPushed);

                var successResult = SuccessResult(userMessage);
                using var repo = OpenRepository(request.RepoPath);
                // CommitSha is HEAD's tip after the push, so it is set even when no new commit was
                // made.
                successResult.CommitSha = repo.Head.Tip?.Sha;
                return successResult;
            });
    }

    /// <summary>
    /// Merges origin/&lt;target&gt; into the current branch and writes conflict markers into
    /// conflicted files. Conflicts are recognized by the failure codes CreateGitFailure puts in the
    /// message. The user message names main, a numbered update, or a generic update: updateNumber 3
    /// uses the numbered text, while null or 0 uses the generic one.
    /// </summary>
    public LocalGitOperationResultDto StartSyncWithMain(
        LocalGitStartSyncRequestDto request,
        int? updateNumber = null)
    {
        var t = CreateLocalizer();
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.RepoPath))
        {
            throw new ArgumentException(t.T(LocalStringKey.Git_RepoPathRequired));
        }

        if (string.IsNullOrWhiteSpace(request.BranchName))
        {
            throw new ArgumentException(t.T(LocalStringKey.Git_BranchNameRequired));
        }

        if (string.IsNullOrWhiteSpace(request.MergeTarget))
        {
            throw new ArgumentException(t.T(LocalStringKey.Git_MergeTargetRequired));
        }

        return ExecuteStructured(
            request.RepoPath,
            "StartSyncForCompletion",
            () =>
            {
                var repoState = GetRepoState(request.RepoPath);
                // An existing merge state is reported before fetching, so a second merge is never
                // started on top of an unfinished one.
                if (repoState.HasUnmergedEntries || repoState.MergeInProgress)
                {
                    var report = BuildConflictReport(
                        request.RepoPath,
                        "StartSyncForCompletion",
                        request.BranchName,
                        mergeTarget: request.MergeTarget);
                    var message = WithFilesStillInConflict(
                        t,
                        WithFilesNotMergedByStudio(
                            t,
                            t.T(LocalStringKey.Git_MergeInProgressResolveThenRetry),
                            GetConflictedPathsNotMergedByStudio(request.RepoPath)),
                        report);
                    var result = ConflictResult(report, message);
                    result.CtaKind = GitCheckoutBlockedCtaKind.TakeMyConflictedWork;
                    return result;
                }

                Fetch(request.RepoPath, "origin", request.GiteaUsername, request.GiteaPassword);

                // Example: "origin/feature-x" becomes "feature-x", and "ORIGIN/x" is stripped too
                // because the test ignores case. A target without the prefix is used as is.
                var mergeTargetBranch = request.MergeTarget.StartsWith("origin/", StringComparison.OrdinalIgnoreCase)
                    ? request.MergeTarget.Substring("origin/".Length)
                    : request.MergeTarget;

                try
                {
                    // The signature for sync merges is fixed here and does not depend on the
                    // request's user.
                    MergeRemoteMainIntoCurrentBranchWithConflictMarkers(
                        request.RepoPath,
                        mergeTargetBranch,
                        "ZensaVex Studio",
                        "studio@studio.example",
                        request.GiteaUsername,
                        request.GiteaPassword);
                }
                catch (InvalidOperationException ex)
                when ((ex.Message ?? string.Empty).Contains("GIT_MAIN_MERGE_CONFLICTS", StringComparison.OrdinalIgnoreCase)
                      || (ex.Message ?? string.Empty).Contains("GIT_MERGE_CONFLICTS", StringComparison.OrdinalIgnoreCase))
                {
                    var report = BuildConflictReport(
                        request.RepoPath,
                        "StartSyncForCompletion",
                        request.BranchName,
                        mergeTarget: request.MergeTarget);
                    var message = string.Equals(mergeTargetBranch, "main", StringComparison.OrdinalIgnoreCase)
                        ? t.T(LocalStringKey.Git_ConflictsFoundSyncingMainResolveThenRetry)
                        : updateNumber is > 0
                            ? string.Format(t.T(LocalStringKey.Git_ConflictsFoundSyncingUpdateResolveThenRetry), updateNumber)
                            : t.T(LocalStringKey.Git_ConflictsFoundSyncingThisUpdateResolveThenRetry);
                    message = WithFilesStillInConflict(
                        t,
                        WithFilesNotMergedByStudio(t, message, GetConflictedPathsNotMergedByStudio(request.RepoPath)),
                        report);
                    var result = ConflictResult(report, message);
                    result.CtaKind = GitCheckoutBlockedCtaKind.TakeMyConflictedWork;
                    return result;
                }

                return SuccessResult(
                    string.Equals(mergeTargetBranch, "main", StringComparison.OrdinalIgnoreCase)
                        ? t.T(LocalStringKey.Git_BranchSyncedWithMain)
                        : "Branch synced with " + mergeTargetBranch + ".");
            });
    }

    /// <summary>
    /// Acts only when the message mentions both "untracked" and "would be overwritten". It lists
    /// untracked, non-ignored files through git and deletes each one whose path appears in the
    /// message in either slash style. Returns true only if at least one matched, and false on any
    /// error. Example: a message naming "dist\app.js" matches the listed "dist/app.js".
    /// </summary>
    private bool TryDeleteUntrackedFilesBlockingOperation(string repoPath, Exception ex)
    {
        var msg = ex.Message ?? string.Empty;
        if (!msg.Contains("untracked", StringComparison.OrdinalIgnoreCase) ||
            !msg.Contains("would be overwritten", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            var raw = RunGit(repoPath, "ls-files --others --exclude-standard");
            var lines = raw.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .ToList();

            var conflicts = lines
                .Where(p => msg.Contains(p.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase) ||
                            msg.Contains(p.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase))
                .ToList();

            foreach (var p in conflicts)
            {
                var full = Path.Combine(repoPath, p.Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(full))
                {
                    File.Delete(full);
                }
                else if (Directory.Exists(full))
                {
                    Directory.Delete(full, recursive: true);
                }
            }

            return conflicts.Count > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Steps in order: refuse when marker files exist, commit any pending or untracked work on the
    /// current branch as a WIP commit, fetch, make sure local main exists and tracks remote main,
    /// check it out, then hard-reset it to the remote tip. The reset drops any local main commits
    /// the remote lacks, so the WIP commit survives only when it was made on a branch other than
    /// main.
    /// </summary>
    private void CheckoutMainAtRemoteHead(
        string repoPath,
        string userName,
        string userPassword,
        string remoteName = "origin")
    {
        var t = CreateLocalizer();
        using var repo = OpenRepository(repoPath);

        var conflictPaths = GetModifiedPathsWithConflictMarkers(repoPath);
        if (conflictPaths.Count > 0)
        {
            throw CreateGitFailure(
                "GIT_MERGE_CONFLICTS",
                FormatConflictDetail(conflictPaths));
        }

        var currentBranch = repo.Head?.FriendlyName ?? "(unknown)";

        var status = repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true });
        if (status.IsDirty || status.Untracked.Any())
        {
            // Staging with "*" includes untracked files. With AllowEmptyCommit=false the commit
            // throws if staging produced no change.
            Commands.Stage(repo, "*");
            var sig = CreateSignature();
            repo.Commit(
                $"ZensaVex Studio WIP (prepare-main) [{currentBranch}] {DateTime.UtcNow:yyyyMMdd-HHmmss}",
                sig,
                sig,
                new CommitOptions { AllowEmptyCommit = false });
        }

        // Fetch remote updates first so we know the remote's main tip,
        // then use hard reset to force the local working tree to match.
        Fetch(repoPath, remoteName, userName, userPassword);
        var remoteMain = repo.Branches[$"{remoteName}/main"]
            ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_RemoteBranchMainNotFound), remoteName));

        // A new local main starts at the remote tip. An existing one only gets its tracking
        // reference updated.
        var localMain = repo.Branches["main"] ?? repo.CreateBranch("main", remoteMain.Tip);
        repo.Branches.Update(localMain, b => b.TrackedBranch = remoteMain.CanonicalName);

        CheckoutWithAbortMergeRetry(repoPath, repo, localMain, "CheckoutMainAtRemoteHead");
        repo.Reset(LibGit2Sharp.ResetMode.Hard, remoteMain.Tip);
    }

    /// <summary>
    /// If the remote branch exists, a missing local branch is created from it. If the remote branch
    /// is missing, a missing local branch is created from the base (remote base before local base),
    /// then pushed and refetched, and the remote branch must then appear. In both cases the local
    /// branch ends up tracking the remote one. Example: a new "task-7" with only origin/main
    /// present becomes a local branch at origin/main's tip, pushed and tracking origin/task-7.
    /// </summary>
    private void EnsureLocalBranchExistsAndTracksRemote(
        string repoPath,
        string branchName,
        string userName,
        string userPassword,
        string remoteName = "origin",
        string baseBranchName = "main")
    {
        var t = CreateLocalizer();
        using var repo = OpenRepository(repoPath);

        // Refresh remote refs so new remote branches become resolvable.
        Fetch(repoPath, remoteName, userName, userPassword);

        var remoteBranch = repo.Branches[$"{remoteName}/{branchName}"];
        var localBranch = repo.Branches[branchName];

        if (remoteBranch is null)
        {
            if (localBranch is null)
            {
                var baseBranch = repo.Branches[$"{remoteName}/{baseBranchName}"]
                               ?? repo.Branches[baseBranchName];
                if (baseBranch is null)
                {
                    throw new InvalidOperationException(
                        string.Equals(baseBranchName, "main", StringComparison.OrdinalIgnoreCase)
                            ? t.T(LocalStringKey.Git_CannotCreateBranchMainNotFound)
                            : $"Cannot create task branch: Version branch '{baseBranchName}' was not found.");
                }

                localBranch = repo.CreateBranch(branchName, baseBranch.Tip);
            }

            // The push publishes the local-only branch, and the refetch makes origin/<branch>
            // resolvable for the lookup below.
            Push(repoPath, branchName, userName, userPassword);
            Fetch(repoPath, remoteName, userName, userPassword);
            remoteBranch = repo.Branches[$"{remoteName}/{branchName}"]
                ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_FailedToCreateRemoteBranch), remoteName, branchName));
        }

        // When the remote branch existed but there was no local one, the local branch starts at
        // the remote tip.
        localBranch ??= repo.CreateBranch(branchName, remoteBranch.Tip);
        repo.Branches.Update(localBranch, b => b.TrackedBranch = remoteBranch.CanonicalName);
    }

    /// <summary>
    /// Returns failure DTOs for blocked or marker states instead of throwing, and throws for
    /// missing branches. After saving pending work as a WIP commit tagged with stashMarker, main is
    /// handled by CheckoutMainAtRemoteHead. Any other branch is created or tracked, checked out,
    /// then merged with its remote counterpart, with markers left in files on conflict.
    /// </summary>
    public TaskBranchCheckoutResultDto OpenBranch(
        string repoPath,
        string branchName,
        string userName,
        string userPassword,
        string stashMarker,
        string remoteName = "origin",
        string baseBranchName = "main")
    {
        var t = CreateLocalizer();
        var (ok, failure) = EnsureNoBlockingConflictsOrReturnFailure(repoPath, "OpenBranch");
        if (ok)
        {
            // A true ok means blocked, and the failure from the check is passed through unchanged.
            return new TaskBranchCheckoutResultDto { Success = false, Failure = failure };
        }

        var markerPaths = GetModifiedPathsWithConflictMarkers(repoPath);
        if (markerPaths.Count > 0)
        {
            return new TaskBranchCheckoutResultDto
            {
                Success = false,
                Failure = new GitFailureInfoDto
                {
                    Kind = GitFailureKind.Conflicts,
                    Message = string.Format(
                        t.T(LocalStringKey.Git_FailureCodeWithDetails),
                        "GIT_MERGE_CONFLICTS",
                        FormatConflictDetail(markerPaths)),
                    DiagnosticDetails = "operation=OpenBranch; conflictMarkers=true"
                }
            };
        }

        using var repo = OpenRepository(repoPath);
        var status = repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true });
        if (status.IsDirty || status.Untracked.Any())
        {
            var currentBranch = repo.Head?.FriendlyName ?? "(unknown)";
            Commands.Stage(repo, "*");
            var sig = CreateSignature();
            repo.Commit(
                $"ZensaVex Studio WIP [{currentBranch}] {DateTime.UtcNow:yyyyMMdd-HHmmss} ({stashMarker})",
                sig,
                sig,
                new CommitOptions { AllowEmptyCommit = false });
        }

        // The comparison is ordinal, so only exactly "main" takes the reset path; "Main" goes
        // through normal branch handling.
        if (string.Equals(branchName, "main", StringComparison.Ordinal))
        {
            CheckoutMainAtRemoteHead(repoPath, userName, userPassword, remoteName);
            return new TaskBranchCheckoutResultDto { Success = true };
        }

        EnsureLocalBranchExistsAndTracksRemote(repoPath, branchName, userName, userPassword, remoteName, baseBranchName);

        // The branch is looked up again because EnsureLocalBranchExistsAndTracksRemote created or
        // updated it through its own Repository instance.
        var target = repo.Branches[branchName]
                     ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_BranchNotFound), branchName));
        CheckoutWithAbortMergeRetry(repoPath, repo, target, "OpenBranch");

        var remoteTarget = repo.Branches[$"{remoteName}/{branchName}"]
                           ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_RemoteBranchNotFound), remoteName, branchName));

        var sigMerge = CreateSignature();
        // FailOnConflict=false, CommitOnSuccess=false and FileConflictStrategy.Merge together
        // leave a merge state with markers in conflicted files, instead of failing or committing
        // automatically.
        var mergeOptions = new MergeOptions
        {
            FailOnConflict = false,
            CommitOnSuccess = false,
            FileConflictStrategy = CheckoutFileConflictStrategy.Merge
        };

        // Merges the remote tip into the branch just checked out, so the local and remote task
        // branches converge.
        var result = repo.Merge(remoteTarget.Tip, sigMerge, mergeOptions);
        if (result.Status == MergeStatus.Conflicts || repo.Index.Conflicts.Any())
        {
            var paths = GetUnmergedPathsFromGitStatus(repoPath);
            return new TaskBranchCheckoutResultDto
            {
                Success = false,
                Failure = new GitFailureInfoDto
                {
                    Kind = GitFailureKind.Conflicts,
                    Message = string.Format(
                        t.T(LocalStringKey.Git_FailureCodeWithDetails),
                        "GIT_MERGE_CONFLICTS",
                        FormatConflictDetail(paths)),
                    DiagnosticDetails = $"operation=OpenBranch; branch={branchName}"
                }
            };
        }

        // A clean merge that is not a fast-forward is left pending because CommitOnSuccess is off,
        // so it is committed here.
        if (repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge))
        {
            // Keep the local task branch aligned with the intended remote branch.
            repo.Commit($"Merge {remoteName}/{branchName} into {branchName}", sigMerge, sigMerge, new CommitOptions { AllowEmptyCommit = true });
        }

        return new TaskBranchCheckoutResultDto { Success = true };
    }

    /// <summary>
    /// Rejects an existing non-empty destination and accepts an empty or missing folder.
    /// Credentials are supplied only when both name and password are non-empty; otherwise the clone
    /// runs without them.
    /// </summary>
    public void CloneRepository(string sourceUrl, string destinationPath, string userName, string userPassword)
    {
        var t = CreateLocalizer();
        if (Directory.Exists(destinationPath) && Directory.EnumerateFileSystemEntries(destinationPath).Any())
        {
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_DestinationPathNotEmpty), destinationPath));
        }

        var fetchOptions = new FetchOptions();
        if (!string.IsNullOrEmpty(userPassword) && !string.IsNullOrEmpty(userName))
        {
            fetchOptions.CredentialsProvider = (_, _, _) => new UsernamePasswordCredentials
            {
                Username = userName,
                Password = userPassword
            };
        }

        var cloneOptions = new CloneOptions(fetchOptions);
        Repository.Clone(sourceUrl, destinationPath, cloneOptions);
    }

    /// <summary>
    /// Creates a scratch checkout of the branch for deployment builds.
    /// </summary>
    public DeploymentBuildCheckout CreateDeploymentBuildCheckout(string repoPath, string branchName, string userName, string userPassword)
    {
        // Clones from the origin URL rather than from the local copy, so only pushed commits of
        // branchName reach the build folder. The checkout is disposed if the clone fails and
        // belongs to the caller on success. Credentials are always attached here.
        using var repo = OpenRepository(repoPath);
        var remote = repo.Network.Remotes["origin"]
            ?? throw new InvalidOperationException("Deployment requires an origin remote.");
        var checkout = new DeploymentBuildCheckout();
        try
        {
            var fetchOptions = new FetchOptions
            {
                CredentialsProvider = (_, _, _) => new UsernamePasswordCredentials
                {
                    Username = userName,
                    Password = userPassword
                }
            };
            Repository.Clone(remote.Url, checkout.RepoPath, new CloneOptions(fetchOptions) { BranchName = branchName });
            return checkout;
        }
        catch
        {
            checkout.Dispose();
            throw;
        }
    }

    public void VerifyRemoteRepositoryAccess(string sourceUrl, string userName, string userPassword)
    {
        CredentialsHandler? credentialsHandler = null;
        if (!string.IsNullOrEmpty(userPassword) && !string.IsNullOrEmpty(userName))
        {
            credentialsHandler = (_, _, _) => new UsernamePasswordCredentials
            {
                Username = userName,
                Password = userPassword
            };
        }

        // ToList forces full enumeration, so the connection and authentication run and their
        // errors surface as exceptions. The returned references are discarded.
        _ = Repository.ListRemoteReferences(sourceUrl, credentialsHandler).ToList();
    }

    public string GetCurrentBranch(string repositoryPath)
    {
        using var repo = OpenRepository(repositoryPath);
        return repo.Head.FriendlyName;
    }

    public void StageAll(string repoPath)
    {
        using var repo = OpenRepository(repoPath);
        // The "*" pathspec stages every change, including new files and deletions.
        Commands.Stage(repo, "*");
    }

    /// <summary>
    /// Returns null when status is clean or when libgit2 reports the commit would be empty;
    /// otherwise returns the new SHA. A blank author or email falls back to the same fixed identity
    /// as CreateSignature.
    /// </summary>
    public string? Commit(string repoPath, string message, string author, string email)
    {
        using var repo = OpenRepository(repoPath);

        if (!repo.RetrieveStatus().IsDirty)
        {
            return null;
        }

        var name = string.IsNullOrWhiteSpace(author) ? "ZensaVex Studio" : author;
        var mail = string.IsNullOrWhiteSpace(email) ? "studio@studio.example" : email;
        var signature = new Signature(name, mail, DateTimeOffset.Now);

        try
        {
            var commit = repo.Commit(message, signature, signature);
            return commit?.Sha;
        }
        catch (EmptyCommitException)
        {
            // Defensive: in case status says dirty but Git sees no actual changes.
            return null;
        }
    }

    public void Fetch(
        string repoPath,
        string remoteName,
        string userName,
        string userPassword,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before starting and after finishing. During transfer, each
        // progress callback returns false once cancelled, which makes libgit2 stop the fetch with
        // an error. The remote's configured refspecs are used, and credentials are attached only
        // when both values are non-empty.
        cancellationToken.ThrowIfCancellationRequested();
        var t = CreateLocalizer();
        using var repo = OpenRepository(repoPath);

        var options = new FetchOptions
        {
            OnProgress = _ => !cancellationToken.IsCancellationRequested,
            OnTransferProgress = _ => !cancellationToken.IsCancellationRequested,
            OnUpdateTips = (_, _, _) => !cancellationToken.IsCancellationRequested
        };
        if (!string.IsNullOrEmpty(userPassword) && !string.IsNullOrEmpty(userName))
        {
            options.CredentialsProvider = (_, _, _) => new UsernamePasswordCredentials
            {
                Username = userName,
                Password = userPassword
            };
        }

        var remote = repo.Network.Remotes[remoteName]
            ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_RemoteNotFound), remoteName));
        var refSpecs = remote.FetchRefSpecs.Select(x => x.Specification);

        Commands.Fetch(repo, remote.Name, refSpecs, options, null);
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// HadPreConflicts means a merge or unmerged state existed on entry. CommitSha is set only when
    /// a pending merge was committed.
    /// </summary>
    private readonly record struct MergeFinalizeResult(
        bool HadPreConflicts,
        bool HadUnmergedPaths,
        string? CommitSha);

    /// <summary>
    /// With no merge or conflict state it returns (false, false, null). Remaining unmerged paths or
    /// index conflicts throw failureCode together with the paths. Otherwise a pending merge is
    /// committed even if empty and its SHA returned; when the state existed but no merge flag is
    /// set, the SHA is null.
    /// </summary>
    private static MergeFinalizeResult FinalizeExistingMergeIfResolved(
        Repository repo,
        string repoPath,
        string failureCode,
        string finalizeCommitMessage,
        Signature sig)
    {
        var unmergedPaths = GetUnmergedPathsFromGitStatus(repoPath);
        var hadPreConflicts =
            repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge) ||
            repo.Index.Conflicts.Any() ||
            unmergedPaths.Count > 0;

        if (!hadPreConflicts)
        {
            return new MergeFinalizeResult(false, false, null);
        }

        // Status is queried again before deciding whether anything is still unresolved.
        var remainingUnmergedPaths = GetUnmergedPathsFromGitStatus(repoPath);
        if (remainingUnmergedPaths.Count > 0 || repo.Index.Conflicts.Any())
        {
            throw CreateGitFailure(failureCode, FormatConflictDetail(remainingUnmergedPaths));
        }

        var wasMerge = repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge);
        if (wasMerge)
        {
            // Merge finalization only means the resolved merge has a Git commit.
            // Do not reset/clean or delete the working tree.
            var commit = repo.Commit(
                finalizeCommitMessage,
                sig,
                sig,
                new CommitOptions { AllowEmptyCommit = true });

            return new MergeFinalizeResult(true, unmergedPaths.Count > 0, commit?.Sha);
        }

        return new MergeFinalizeResult(true, unmergedPaths.Count > 0, null);
    }

    private readonly record struct PorcelainEntry(string Code, string Path);

    /// <summary>
    /// Reads unmerged paths from git status porcelain. Other methods trust this source over
    /// LibGit2Sharp's conflict list.
    /// </summary>
    private static List<string> GetUnmergedPathsFromGitStatus(string repoPath)
    {
        var entries = GetGitStatusPorcelainV1Z(repoPath);
        // The seven XY pairs that porcelain v1 uses for unmerged paths: both deleted, added by us
        // or them, deleted by us or them, both added, both modified.
        var unmergedCodes = new HashSet<string>(StringComparer.Ordinal)
        {
            "DD", "AU", "UD", "UA", "DU", "AA", "UU"
        };

        var paths = new List<string>();
        foreach (var entry in entries)
        {
            if (entry.Code.Length < 2)
            {
                continue;
            }

            var pair = entry.Code.Substring(0, 2);
            if (unmergedCodes.Contains(pair))
            {
                paths.Add(entry.Path);
            }
        }

        return NormalizePaths(paths);
    }

    /// <summary>
    /// Every status entry other than ignored ("!!") counts as modified, including untracked ("??")
    /// and staged-only changes. A rename contributes only its new path.
    /// </summary>
    private static List<string> GetModifiedPathsFromGitStatus(string repoPath)
    {
        var entries = GetGitStatusPorcelainV1Z(repoPath);
        var paths = new List<string>();
        foreach (var entry in entries)
        {
            if (entry.Code.Length < 2)
            {
                continue;
            }

            var x = entry.Code[0];
            var y = entry.Code[1];

            // Ignore ignored files.
            if (entry.Code == "!!")
            {
                continue;
            }

            if (!(x == ' ' && y == ' '))
            {
                paths.Add(entry.Path);
            }
        }

        return NormalizePaths(paths);
    }

    /// <summary>
    /// Scans only files that status reports as changed, so untouched tracked files with marker-like
    /// lines are not reported.
    /// </summary>
    public List<string> GetModifiedPathsWithConflictMarkers(string repoPath)
    {
        var paths = GetModifiedPathsFromGitStatus(repoPath);
        return GetPathsWithConflictMarkers(repoPath, paths);
    }

    /// <summary>
    /// Paths with an extension in DiffOmitExtensions and paths that are not existing files are
    /// skipped. A file that cannot be read counts as conflicted, so a locked file keeps blocking.
    /// The result is normalized and sorted.
    /// </summary>
    public List<string> GetPathsWithConflictMarkers(string repoPath, IEnumerable<string> relativePaths)
    {
        var result = new List<string>();
        if (relativePaths == null)
        {
            return result;
        }

        foreach (var raw in relativePaths)
        {
            var rel = (raw ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(rel))
            {
                continue;
            }

            rel = rel.Replace('\\', '/').TrimStart('/');
            var ext = Path.GetExtension(rel);
            if (!string.IsNullOrWhiteSpace(ext) && DiffOmitExtensions.Contains(ext))
            {
                continue;
            }

            var fullPath = Path.Combine(repoPath, rel.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(fullPath))
            {
                continue;
            }

            try
            {
                if (FileContainsConflictMarkers(fullPath))
                {
                    result.Add(rel);
                }
            }
            catch
            {
                // Conservative fallback: if file is unreadable/unknown, treat as unresolved.
                result.Add(rel);
            }
        }

        return NormalizePaths(result);
    }

    /// <summary>
    /// Runs the git found on PATH in the repository folder and captures both output streams. A
    /// non-zero exit throws with the exit code and both outputs formatted through the English
    /// resource string. Arguments are one string, so callers must quote paths themselves.
    /// </summary>
    private static string RunGit(string repoPath, string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "git",
            Arguments = arguments,
            WorkingDirectory = repoPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        using var p = Process.Start(psi);
        if (p == null)
        {
            throw new InvalidOperationException(LocalStrings.Get(LocalStringKey.Git_FailedToStartGitProcess, LanguagePreference.English));
        }

        var stdout = p.StandardOutput.ReadToEnd();
        var stderr = p.StandardError.ReadToEnd();
        p.WaitForExit();

        if (p.ExitCode != 0)
        {
            throw new InvalidOperationException(
                string.Format(LocalStrings.Get(LocalStringKey.Git_GitCommandFailed, LanguagePreference.English), p.ExitCode, stdout, stderr));
        }

        return stdout ?? string.Empty;
    }

    /// <summary>
    /// Each token is "XY path". Tokens under four characters are dropped. For R or C codes the next
    /// token is the other path of the pair and is skipped. Example: "R  new.cs\0old.cs\0" becomes
    /// the entry ("R ", "new.cs").
    /// </summary>
    private static List<PorcelainEntry> GetGitStatusPorcelainV1Z(string repoPath)
    {
        // -z makes filenames NUL-terminated, avoiding quoting/escaping ambiguities.
        var raw = RunGit(repoPath, "status --porcelain=v1 -z --untracked-files=all");
        var tokens = raw.Split('\0', StringSplitOptions.RemoveEmptyEntries);
        var entries = new List<PorcelainEntry>();

        for (var i = 0; i < tokens.Length; i++)
        {
            var token = tokens[i];
            if (token.Length < 4)
            {
                continue;
            }

            var code = token.Substring(0, 2);
            // The path starts at index 3 because index 2 is the space between code and path.
            var path = token.Substring(3);

            // Renames/copies include a second NUL-separated path; we take the first path as the primary attribution.
            if ((code[0] == 'R' || code[0] == 'C') && (i + 1 < tokens.Length))
            {
                entries.Add(new PorcelainEntry(code, path));
                i++; // skip the second path token
                continue;
            }

            entries.Add(new PorcelainEntry(code, path));
        }

        return entries;
    }

    /// <summary>
    /// Duplicates are compared case-insensitively and the first spelling wins; ordering uses the
    /// default string comparer. Example: [" \\src\\A.cs", "src/a.cs", ""] becomes ["src/A.cs"].
    /// </summary>
    private static List<string> NormalizePaths(IEnumerable<string> raw)
        => (raw ?? Array.Empty<string>())
            .Select(p => (p ?? string.Empty).Trim())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Replace('\\', '/').TrimStart('/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p)
            .ToList();

    /// <summary>
    /// Pushes the named local branch to the same name on origin, and force adds "+" to allow a
    /// non-fast-forward update. Example: branch "task-7" gives
    /// "refs/heads/task-7:refs/heads/task-7". Credentials are always attached, even when empty.
    /// </summary>
    public void Push(string repoPath, string branch, string userName, string userPassword, bool force = false)
    {
        var t = CreateLocalizer();
        using var repo = OpenRepository(repoPath);
        var remote = repo.Network.Remotes["origin"]
            ?? throw new InvalidOperationException(t.T(LocalStringKey.Git_RemoteOriginNotFound));
        var localBranch = repo.Branches[branch]
            ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_BranchNotFound), branch));

        var credentialsHandler = new CredentialsHandler((_, _, _) => new UsernamePasswordCredentials
        {
            Username = userName,
            Password = userPassword
        });

        var pushOptions = new PushOptions()
        {
            CredentialsProvider = credentialsHandler
        };

        var refSpec = force
            ? $"+refs/heads/{branch}:refs/heads/{branch}"
            : $"refs/heads/{branch}:refs/heads/{branch}";

        repo.Network.Push(remote, refSpec, pushOptions);
    }

    /// <summary>
    /// Steps in order: finalize any resolved pending merge and return its SHA at once, fetch, merge
    /// origin/&lt;mainBranch&gt; without committing, throw GIT_MAIN_MERGE_CONFLICTS for unmerged
    /// paths or leftover marker lines, and return null when already up to date. Otherwise the merge
    /// is committed and the current branch pushed. Any outcome that leaves no merge in progress
    /// returns null without pushing.
    /// </summary>
    private string? MergeRemoteMainIntoCurrentBranchWithConflictMarkers(
        string repoPath,
        string mainBranch,
        string author,
        string email,
        string userName,
        string userPassword)
    {
        var t = CreateLocalizer();
        using var repo = OpenRepository(repoPath);
        var sig = new Signature(author, email, DateTimeOffset.Now);
        // Finalize is given this method's conflict code, so an unresolved earlier merge surfaces
        // as GIT_MAIN_MERGE_CONFLICTS before any fetch.
        var mergeFinalize = FinalizeExistingMergeIfResolved(
            repo,
            repoPath,
            "GIT_MAIN_MERGE_CONFLICTS",
            "Finalize merge (merge main into feature)",
            sig);
        if (!string.IsNullOrWhiteSpace(mergeFinalize.CommitSha))
        {
            return mergeFinalize.CommitSha;
        }

        Fetch(repoPath, "origin", userName, userPassword);

        var mainLocal = repo.Branches["origin/" + mainBranch]
                        ?? throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_RemoteOriginBranchNotFound), mainBranch));

        var mergeOptions = new MergeOptions
        {
            FailOnConflict = false,
            CommitOnSuccess = false,
            FileConflictStrategy = CheckoutFileConflictStrategy.Merge
        };

        var mergeResult = repo.Merge(mainLocal.Tip, sig, mergeOptions);
        if (mergeResult.Status == MergeStatus.Conflicts || repo.Index.Conflicts.Any())
        {
            // Determine which paths are unmerged so this failure is actually actionable.
            var paths = GetUnmergedPathsFromGitStatus(repoPath);
            throw CreateGitFailure(
                "GIT_MAIN_MERGE_CONFLICTS",
                FormatConflictDetail(paths));
        }

        // Scans changed files for marker lines even when the index reports no conflicts.
        var conflictPaths = GetPathsWithConflictMarkers(repoPath, GetModifiedPathsFromGitStatus(repoPath));
        if (conflictPaths.Count > 0)
        {
            var detail = "Conflict markers detected in path(s): " + string.Join(", ", conflictPaths);
            throw CreateGitFailure("GIT_MAIN_MERGE_CONFLICTS", detail);
        }

        // Checked after the conflict checks, so an up-to-date merge still fails when marker lines
        // remain in changed files.
        if (mergeResult.Status == MergeStatus.UpToDate)
        {
            // No changes; no merge commit is recorded.
            return null;
        }

        if (repo.Info.CurrentOperation.HasFlag(CurrentOperation.Merge))
        {
            var commit = repo.Commit("Merge " + mainBranch + " into " + repo.Head.FriendlyName, sig, sig);
            // Push the merge commit so the remote branch reflects the synced state.
            var branch = repo.Head.FriendlyName;
            // If the push fails, the exception propagates after the local merge commit already
            // exists.
            Push(repoPath, branch, userName, userPassword);
            Serilog.Log.Information(
                "Pushed review sync merge commit {CommitSha} to origin/{Branch}",
                commit!.Sha,
                branch);
            return commit.Sha;
        }

        return null;
    }

    /// <summary>
    /// Sets upstream tracking only when both branches exist and the local one has no upstream yet.
    /// An existing upstream is never replaced.
    /// </summary>
    public void SetTracking(string repoPath, string localBranchName, string remoteBranchName)
    {
        using var repo = OpenRepository(repoPath);
        var localBranch = repo.Branches[localBranchName];
        var remoteBranch = repo.Branches[remoteBranchName];
        if (localBranch != null && !localBranch.IsTracking && remoteBranch != null)
        {
            repo.Branches.Update(localBranch, b => b.TrackedBranch = remoteBranch.CanonicalName);
        }
    }

    /// <summary>
    /// Prefers origin/&lt;base&gt; over the local base. Returns null on an unborn HEAD, a missing
    /// base, no common ancestor or any error, and callers then use HEAD itself.
    /// </summary>
    private static LibGit2Sharp.Commit? TryGetForkPointFromBase(Repository repo, string baseBranchName = "main")
    {
        var head = repo.Head?.Tip;
        if (head is null)
        {
            return null;
        }

        var mainBranch = repo.Branches["origin/" + baseBranchName] ?? repo.Branches[baseBranchName];
        var mainTip = mainBranch?.Tip;
        if (mainTip is null)
        {
            return null;
        }

        try
        {
            // Merge-base of HEAD and main is used as the "fork point".
            return repo.ObjectDatabase.FindMergeBase(head, mainTip);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Compares the fork-point tree with both index and working directory, so committed, staged and
    /// unstaged changes since branching all appear. Full old and new texts are included unless the
    /// diff is omitted. The new text is read from disk, so a deleted file has empty new content.
    /// </summary>
    public GetDiffsResponseDto GetDiff(string repoPath, string baseBranchName = "main")
    {
        var response = new GetDiffsResponseDto();
        using var repo = OpenRepository(repoPath);
        var head = repo.Head?.Tip;
        if (head is null)
        {
            return response;
        }

        // Without a fork point the diff is taken against HEAD's tree, which shows only uncommitted
        // changes.
        var forkPoint = TryGetForkPointFromBase(repo, baseBranchName) ?? head;
        var forkTree = forkPoint.Tree;

        var comparison = repo.Diff.Compare<Patch>(forkTree, DiffTargets.Index | DiffTargets.WorkingDirectory);

        foreach (var change in comparison)
        {
            // Normalize to Windows separators for disk lookups.
            var fullPath = Path.Combine(repoPath, change.Path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar));

            // Avoid producing huge diffs (locks, versions pins, binaries) where they don't add review value.
            var omitContent = ShouldOmitDiffContent(repoPath, change.Path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar), change.Patch);
            var patch = omitContent ? string.Empty : change.Patch ?? string.Empty;

            var originalContent = string.Empty;
            var newContent = string.Empty;

            if (!omitContent)
            {
                // The tree indexer returns null for a path absent at the fork point, such as an
                // added file, so original content stays empty.
                TreeEntry entry = forkTree[change.Path];
                if (entry?.Target is Blob oldBlob)
                {
                    originalContent = oldBlob.GetContentText() ?? string.Empty;
                }

                if (File.Exists(fullPath))
                {
                    newContent = File.ReadAllText(fullPath);
                }
            }

            // Change kinds other than the four listed, such as copied or type-changed, are
            // reported as NoChanges.
            var diffType = change.Status switch
            {
                ChangeKind.Added => DiffType.Added,
                ChangeKind.Modified => DiffType.Modified,
                ChangeKind.Deleted => DiffType.Deleted,
                ChangeKind.Renamed => DiffType.Renamed,
                _ => DiffType.NoChanges
            };

            response.FileDiffs.Add(new FileDiffDto
            {
                FileName = Path.GetFileName(change.Path),
                FullPath = fullPath,
                RelativePath = change.Path.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar),
                DiffType = diffType,
                DiffContent = patch,
                OriginalContent = originalContent,
                NewContent = newContent
            });
        }

        return response;
    }

    /// <summary>
    /// Gets unified diffs for a subset of files by relative path (forward slashes, same as <see cref="FileDiffDto.RelativePath"/>).
    /// </summary>
    public GetDiffsResponseDto GetUnifiedDiffsForFiles(string repoPath, IEnumerable<string> relativePaths, string baseBranchName = "main")
    {
        // Requested paths match a change by full relative path or by bare file name,
        // case-insensitively, so "Program.cs" matches every changed Program.cs in any folder. Only
        // the patch is filled in; original and new contents stay empty.
        var response = new GetDiffsResponseDto();
        var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in relativePaths ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(p))
            {
                continue;
            }
            // Requested paths are normalized to '/' with no leading slash before matching.
            var norm = p.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/').TrimStart('/');
            wanted.Add(norm);
        }

        // With no usable paths the repository is not opened at all.
        if (wanted.Count == 0)
        {
            return response;
        }

        using var repo = OpenRepository(repoPath);
        var head = repo.Head?.Tip;
        if (head is null)
        {
            return response;
        }

        var forkPoint = TryGetForkPointFromBase(repo, baseBranchName) ?? head;
        var forkTree = forkPoint.Tree;
        var comparison = repo.Diff.Compare<Patch>(forkTree, DiffTargets.Index | DiffTargets.WorkingDirectory);

        foreach (var change in comparison)
        {
            var norm = (change.Path ?? string.Empty).Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/').TrimStart('/');
            if (!wanted.Contains(norm) && !wanted.Contains(Path.GetFileName(norm)))
            {
                continue;
            }

            var fullPath = Path.Combine(repoPath, norm.Replace('/', Path.DirectorySeparatorChar));
            var omitContent = ShouldOmitDiffContent(repoPath, norm, change.Patch);
            var patch = omitContent ? string.Empty : change.Patch ?? string.Empty;

            var diffType = change.Status switch
            {
                ChangeKind.Added => DiffType.Added,
                ChangeKind.Modified => DiffType.Modified,
                ChangeKind.Deleted => DiffType.Deleted,
                ChangeKind.Renamed => DiffType.Renamed,
                _ => DiffType.NoChanges
            };

            response.FileDiffs.Add(new FileDiffDto
            {
                FileName = Path.GetFileName(norm),
                FullPath = fullPath,
                RelativePath = norm,
                DiffType = diffType,
                DiffContent = patch,
                OriginalContent = string.Empty,
                NewContent = string.Empty
            });
        }

        return response;
    }

    /// <summary>
    /// Maps repository-relative paths (forward slashes) to change type vs fork point with the base branch.
    /// </summary>
    public Dictionary<string, DiffType> GetChangedFileMap(string repoPath, string baseBranchName = "main")
    {
        // Keys always use '/', whatever the platform separator. A later change for the same key
        // overwrites an earlier one.
        var map = new Dictionary<string, DiffType>();

        using var repo = OpenRepository(repoPath);
        var head = repo.Head?.Tip;
        if (head is null)
        {
            return map;
        }

        var forkPoint = TryGetForkPointFromBase(repo, baseBranchName) ?? head;
        var forkTree = forkPoint.Tree;

        var comparison = repo.Diff.Compare<Patch>(forkTree, DiffTargets.Index | DiffTargets.WorkingDirectory);

        foreach (var change in comparison)
        {
            var diffType = change.Status switch
            {
                ChangeKind.Added => DiffType.Added,
                ChangeKind.Modified => DiffType.Modified,
                ChangeKind.Deleted => DiffType.Deleted,
                ChangeKind.Renamed => DiffType.Renamed,
                _ => DiffType.NoChanges
            };

            var rel = change.Path.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
            map[rel] = diffType;
        }

        return map;
    }

    /// <summary>
    /// Any operation in progress, or any index conflict, refuses the discard, so a reset never
    /// wipes conflict stages.
    /// </summary>
    private static void EnsureSafeToDiscardOrReset(Repository repo)
    {
        if (repo.Info.CurrentOperation != CurrentOperation.None)
        {
            throw new InvalidOperationException($"Cannot undo changes while git operation is in progress: {repo.Info.CurrentOperation}");
        }

        if (repo.Index.Conflicts.Any())
        {
            throw new InvalidOperationException("Cannot undo changes while merge conflicts exist.");
        }
    }

    /// <summary>
    /// Makes up to three attempts. LibGit2Sharp lock errors and IOExceptions mentioning index.lock
    /// wait 200 ms and retry, and the third failure is rethrown. Other exceptions propagate at
    /// once. A missing HEAD ends without changes.
    /// </summary>
    public void DiscardAllChangesBackToForkPointFromMain(string repoPath, string baseBranchName = "main")
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var repo = OpenRepository(repoPath);
                EnsureSafeToDiscardOrReset(repo);

                var head = repo.Head?.Tip;
                if (head is null)
                {
                    break;
                }

                var forkPoint = TryGetForkPointFromBase(repo, baseBranchName) ?? head;
                // git read-tree --reset -u sets the index and tracked working files to the
                // fork-point tree, which also removes tracked files added since then. History is
                // kept because the undo is recorded as a new commit below.
                RunGit(repoPath, $"read-tree --reset -u {forkPoint.Sha}");

                // A second Repository is opened so the index written by the external git process
                // is read fresh.
                using (var gitRepo = OpenRepository(repoPath))
                {
                    // Commits only if the reset index differs from HEAD's tree. When the branch
                    // has no changes since the fork point, nothing is committed.
                    var changes = gitRepo.Diff.Compare<TreeChanges>(head.Tree, DiffTargets.Index);
                    if (changes.Any())
                    {
                        var sig = CreateSignature();
                        gitRepo.Commit("Undo all task changes", sig, sig);
                    }
                }

                // Untracked files are removed last. Each delete failure is ignored, so one locked
                // file does not stop the rest.
                var status = repo.RetrieveStatus(new StatusOptions { IncludeUntracked = true });
                foreach (var untracked in status.Untracked)
                {
                    var full = Path.Combine(repoPath, untracked.FilePath.Replace('/', Path.DirectorySeparatorChar));
                    try
                    {
                        if (File.Exists(full))
                        {
                            File.Delete(full);
                        }
                        else if (Directory.Exists(full))
                        {
                            Directory.Delete(full, recursive: true);
                        }
                    }
                    catch
                    {
                        // Ignore untracked delete failures (locks can be transient).
                    }
                }

                break;
            }
            catch (LockedFileException)
            {
                System.Threading.Thread.Sleep(200);
                if (attempt == 2)
                {
                    throw;
                }
            }
            catch (IOException ioEx) when (ioEx.Message.Contains("index.lock"))
            {
                System.Threading.Thread.Sleep(200);
                if (attempt == 2)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Uses the same three-attempt retry as the whole-branch discard. A path present at the fork
    /// point is force-checked-out from that commit. A path absent there is deleted from disk and
    /// passed to Index.Remove, with errors ignored in both steps. No commit is made.
    /// </summary>
    public void DiscardFileChangesBackToForkPointFromMain(string repoPath, string relativePath, string baseBranchName = "main")
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return;
        }

        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var repo = OpenRepository(repoPath);
                EnsureSafeToDiscardOrReset(repo);

                var head = repo.Head?.Tip;
                if (head is null)
                {
                    break;
                }

                var forkPoint = TryGetForkPointFromBase(repo, baseBranchName) ?? head;

                // Both separators become '/' because tree lookups use Git's path form.
                var normalized = relativePath.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/').TrimStart('/');
                var forkEntry = forkPoint.Tree[normalized];
                if (forkEntry != null)
                {
                    var checkoutOptions = new CheckoutOptions
                    {
                        CheckoutModifiers = CheckoutModifiers.Force
                    };

                    // Force overwrites local edits to this one path and leaves all other files
                    // untouched.
                    repo.CheckoutPaths(forkPoint.Sha, new[] { normalized }, checkoutOptions);
                }
                else
                {
                    var full = Path.Combine(repoPath, normalized.Replace('/', Path.DirectorySeparatorChar));
                    try
                    {
                        if (File.Exists(full))
                        {
                            File.Delete(full);
                        }
                        else if (Directory.Exists(full))
                        {
                            Directory.Delete(full, recursive: true);
                        }
                    }
                    catch
                    {
                        // Ignore delete failures for untracked/new paths.
                    }

                    try
                    {
                        repo.Index.Remove(normalized);
                    }
                    catch
                    {
                        // Ignore if not present in index.
                    }
                }

                break;
            }
            catch (LockedFileException)
            {
                System.Threading.Thread.Sleep(200);
                if (attempt == 2)
                {
                    throw;
                }
            }
            catch (IOException ioEx) when (ioEx.Message.Contains("index.lock"))
            {
                System.Threading.Thread.Sleep(200);
                if (attempt == 2)
                {
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// The fixed identity used for WIP, merge and undo commits. The timestamp is local time with
    /// its offset.
    /// </summary>
    private static Signature CreateSignature()
        => new("ZensaVex Studio", "studio@studio.example", DateTimeOffset.Now);

    /// <summary>
    /// A blank path throws ArgumentNullException. A path without a .git directory throws before
    /// LibGit2Sharp is reached, so a .git file, as used by linked worktrees, is rejected too.
    /// Callers own and dispose the returned Repository.
    /// </summary>
    private Repository OpenRepository(string repositoryPath)
    {
        var t = CreateLocalizer();
        if (string.IsNullOrWhiteSpace(repositoryPath))
        {
            throw new ArgumentNullException(nameof(repositoryPath));
        }

        if (!Directory.Exists(Path.Combine(repositoryPath, ".git")))
        {
            throw new InvalidOperationException(string.Format(t.T(LocalStringKey.Git_InvalidRepositoryPath), repositoryPath));
        }

        return new Repository(repositoryPath);
    }
}
