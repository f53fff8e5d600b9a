/*
 * Provides the helper layer for a partial CodingManager: uploading base64 attachments into a
 * project directory, normalizing repo paths and testing whether they stay inside a root, grouping
 * files into buckets and tiers for tree views, applying config diffs to a keyed map, and numbering
 * lines of text. Most helpers are static and pure, so they can be called in any order. The nested
 * BatchedRepoFsState is the exception: it is the mutable context shared by each step of one
 * batched filesystem operation. It tracks planned file and directory existence, queues code
 * regeneration requests, and holds an undo stack that RollbackAsync drains in reverse order.
 */
using System.Collections.Concurrent;
using System.Text;
using App.Local.Utilities;
using Contracts.Domain.Enums;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Database;
using Contracts.Dto;
using Contracts.Dto.RepoFs;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities.I18n;
using DiffPlex;
using DiffPlex.DiffBuilder;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using Microsoft.Extensions.Logging;

namespace App.Local.Managers
{
    public partial class CodingManager : IManagerService
    {
        /// <summary>
        /// Maps a DirectoryNode to its DTO by recursing through each subdirectory; files keep only
        /// their name and relative path, and source order is preserved.
        /// </summary>
        private DirectoryNodeDto ConvertDirectoryNodeToDto(DirectoryNode node) => new()
        {
            Name = node.Name,
            Subdirectories = node.Subdirectories.Select(ConvertDirectoryNodeToDto).ToList(),
            Files = node.Files.Select(file => new FileEntryDto
            {
                FileName = file.Name,
                FilePath = file.RelativePath,
            }).ToList(),
        };

        /// <summary>
        /// Runs in two passes so that nothing is written if any file would conflict. Every
        /// exception after the localizer is created, including validation failures, is caught and
        /// returned as Success=false carrying the exception message.
        /// </summary>
        [RequireAuthenticated]
        public async Task<OperationResultDto> UploadAttachments(UploadAttachmentsRequestDto request)
        {
            // Created outside the try block, so a failure here propagates to the caller instead of
            // becoming a failure result.
            ILocalizer t = await _localizerFactory.CreateAsync();

            try
            {
                // These guards run before any path work; each throws, and the catch below turns
                // the throw into a failure result with the localized message.
                if (request == null) throw new ArgumentNullException(nameof(request));
                if (string.IsNullOrWhiteSpace(request.ProjectName))
                    throw new ArgumentException(t.T(LocalStringKey.Upload_ProjectNameRequired));
                if (string.IsNullOrWhiteSpace(request.TargetDirectory))
                    throw new ArgumentException(t.T(LocalStringKey.Upload_TargetDirectoryRequired));
                if (request.Files == null || request.Files.Count == 0)
                    throw new ArgumentException(t.T(LocalStringKey.Upload_NoFilesProvided));

                string repoRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);

                // Normalize request path and ensure it is within repo
                string targetDirFull = Path.GetFullPath(Path.Combine(repoRoot, request.TargetDirectory));
                // The target may be the project root itself (TargetDirectory "." resolves to
                // repoRoot). GetFullPath collapses "..", so a value like "../other" resolves
                // outside the root and is rejected here.
                if (!IsSameOrUnderDirectory(targetDirFull, Path.GetFullPath(repoRoot)))
                    throw new InvalidOperationException(t.T(LocalStringKey.Upload_TargetOutsideProjectRoot));

                // A missing target directory is reported, never created.
                if (!Directory.Exists(targetDirFull))
                    throw new DirectoryNotFoundException(string.Format(t.T(LocalStringKey.Upload_TargetDirectoryNotFound), request.TargetDirectory));

                // Check for conflicts (any existing files with same name)
                List<string> conflicts = new List<string>();
                // Every destination is checked before any write. A FileName such as "../x.txt", or
                // one that resolves to the target directory itself, fails the strict containment
                // test and aborts the whole upload.
                foreach (var f in request.Files)
                {
                    var destPath = Path.GetFullPath(Path.Combine(targetDirFull, f.FileName));
                    if (!IsStrictlyUnderDirectory(destPath, targetDirFull))
                        throw new InvalidOperationException(t.T(LocalStringKey.Upload_TargetOutsideProjectRoot));
                    if (File.Exists(destPath)) conflicts.Add(f.FileName);
                }

                // Existing files are reported by name, joined with ", ", and the disk is left
                // unchanged.
                if (conflicts.Count > 0)
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(t.T(LocalStringKey.Upload_ConflictsAlreadyExist), string.Join(", ", conflicts), request.TargetDirectory)
                    };
                }

                // Write files to disk
                foreach (var f in request.Files)
                {
                    // A null Base64Content decodes as an empty string, producing a zero-length
                    // file. Invalid base64 throws FormatException, which becomes a failure result,
                    // but files already written earlier in this loop stay on disk.
                    byte[] bytes = Convert.FromBase64String(f.Base64Content ?? string.Empty);
                    string dest = Path.GetFullPath(Path.Combine(targetDirFull, f.FileName));
                    // Containment is checked again in the write pass, using the same test as the
                    // conflict pass.
                    if (!IsStrictlyUnderDirectory(dest, targetDirFull))
                        throw new InvalidOperationException(t.T(LocalStringKey.Upload_TargetOutsideProjectRoot));
                    await File.WriteAllBytesAsync(dest, bytes);
                    // _gitAccessor.RecordConflictResolutions is called once per written file with
                    // that file's path relative to repoRoot.
                    _gitAccessor.RecordConflictResolutions(repoRoot, new[] { Path.GetRelativePath(repoRoot, dest) });
                }

                return new OperationResultDto
                {
                    Success = true,
                    Message = string.Format(t.T(LocalStringKey.Upload_UploadedFilesToDirectory), request.Files.Count, request.TargetDirectory)
                };
            }
            catch (Exception ex)
            {
                // Only the message is returned; the exception type and stack trace are dropped.
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Exactly one separator is appended to the trimmed directory, so "C:\repo\src" does not
        /// match "C:\repo\src2\a". The directory path itself has no trailing separator after it, so
        /// it fails the test, which is why the match is strict. The comparison ignores case on
        /// every platform.
        /// </summary>
        private static bool IsStrictlyUnderDirectory(string fullPath, string directoryFull)
        {
            string prefix = directoryFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                            Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Trailing separators are trimmed from both paths before the equality test, so "C:\repo\"
        /// equals "C:\repo". Otherwise the strict prefix test decides.
        /// </summary>
        private static bool IsSameOrUnderDirectory(string fullPath, string directoryFull)
        {
            string trimmedDir = directoryFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string trimmedPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return trimmedPath.Equals(trimmedDir, StringComparison.OrdinalIgnoreCase) ||
                   IsStrictlyUnderDirectory(fullPath, directoryFull);
        }

        /// <summary>
        /// A case-insensitive set, so ".TS" and ".ts" are both members.
        /// </summary>
        private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".ts", ".tsx", ".js", ".jsx", ".css", ".html", ".json", ".cs"
        };

        /// <summary>
        /// Replays diffs in sequence onto a map keyed by (Name, Type), so a later diff for the same
        /// key wins. Added and Modified both replace the whole entry, and a secret's Value is
        /// stored as null while its SecretId is kept. Removed on a missing key does nothing,
        /// operations without a case are ignored, and a null sequence is treated as empty.
        /// </summary>
        private static void ApplyConfigDiffsToConfigMap(
            IEnumerable<ConfigDiffDto>? configDiffs,
            Dictionary<(string Name, ConfigType Type), ConfigItemDto> configMap)
        {
            foreach (ConfigDiffDto diff in configDiffs ?? Array.Empty<ConfigDiffDto>())
            {
                (string Name, ConfigType Type) key = (diff.Value.Name, diff.Value.Type);
                switch (diff.Operation)
                {
                    case ConfigDiffOperation.Added:
                    case ConfigDiffOperation.Modified:
                        configMap[key] = new ConfigItemDto
                        {
                            Name = diff.Value.Name,
                            Value = diff.Value.IsSecret ? null : diff.Value.Value,
                            Type = diff.Value.Type,
                            IsSecret = diff.Value.IsSecret,
                            SecretId = diff.Value.SecretId,
                            Description = diff.Value.Description,
                        };
                        break;
                    case ConfigDiffOperation.Removed:
                        configMap.Remove(key);
                        break;
                }
            }
        }

        /// <summary>
        /// Writes two spaces of indent per level. Directories come first, each with a trailing "/"
        /// and its contents written before the next sibling; files follow. Both groups are sorted
        /// case-insensitively. For example, a node holding directory "src" (which contains "a.cs")
        /// and file "README" at level 0 writes "src/", "  a.cs", "README". The name of the node
        /// passed in is never written.
        /// </summary>
        private static void AppendTreeLines(DirectoryNode node, int indentLevel, StringBuilder sb)
        {
            string indent = new(' ', indentLevel * 2);
            foreach (DirectoryNode dir in node.Subdirectories.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                sb.Append(indent).Append(dir.Name).AppendLine("/");
                AppendTreeLines(dir, indentLevel + 1, sb);
            }

            foreach (FileEntry file in node.Files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                sb.Append(indent).AppendLine(file.Name);
            }
        }

        /// <summary>
        /// Null becomes "". Backslashes become "/" and leading slashes are removed; a trailing
        /// slash is kept.
        /// </summary>
        internal static string NormalizeRepoPath(string path)
            => (path ?? string.Empty).Replace('\\', '/').TrimStart('/');

        /// <summary>
        /// A blank directory matches nothing. A "/" is appended before the prefix test, so
        /// "src/app" contains "src/app/x.ts" but not "src/application.ts". A file equal to the
        /// directory also counts as inside it.
        /// </summary>
        internal static bool IsFileUnderDirectory(string normalizedFile, string normalizedDir)
        {
            if (string.IsNullOrWhiteSpace(normalizedDir)) return false;
            if (normalizedFile.Equals(normalizedDir, StringComparison.OrdinalIgnoreCase)) return true;
            return normalizedFile.StartsWith(normalizedDir.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins, so a file under both the view
        /// prefix and a manager prefix is classified as "Views". Files that match no prefix fall
        /// into "Other".
        /// </summary>
        private static string ClassifyRepositoryFileBucket(
            string normalizedFile,
            string viewPrefix,
            string componentPrefix,
            string storePrefix,
            string[] managerPrefixes,
            string[] enginePrefixes,
            string[] accessorPrefixes,
            string[] utilityPrefixes,
            string[] contractPrefixes)
        {
            if (IsFileUnderDirectory(normalizedFile, viewPrefix)) return "Views";
            if (IsFileUnderDirectory(normalizedFile, componentPrefix)) return "Components";
            if (IsFileUnderDirectory(normalizedFile, storePrefix)) return "Stores";
            if (managerPrefixes.Any(p => IsFileUnderDirectory(normalizedFile, p))) return "Managers";
            if (enginePrefixes.Any(p => IsFileUnderDirectory(normalizedFile, p))) return "Engines";
            if (accessorPrefixes.Any(p => IsFileUnderDirectory(normalizedFile, p))) return "Accessors";
            if (utilityPrefixes.Any(p => IsFileUnderDirectory(normalizedFile, p))) return "Utilities";
            if (contractPrefixes.Any(p => IsFileUnderDirectory(normalizedFile, p))) return "Contracts";
            return "Other";
        }

        /// <summary>
        /// Subdirectories follow the order of `ordered`. A bucket that is missing or empty is
        /// skipped, and a bucket present in the map but absent from `ordered` is dropped. Files are
        /// sorted by path. The section is attached to root only if at least one bucket contributed
        /// files.
        /// </summary>
        private static void AppendRepositoryTreeSection(
            string sectionName,
            Dictionary<string, List<FileTreeFileDto>> sectionBucketMap,
            string[] ordered,
            FileTreeDirectoryDto root)
        {
            FileTreeDirectoryDto sectionDir = new() { Name = sectionName };
            foreach (string bucket in ordered)
            {
                if (!sectionBucketMap.TryGetValue(bucket, out List<FileTreeFileDto>? list)) continue;
                if (list.Count == 0) continue;
                sectionDir.Subdirectories.Add(new FileTreeDirectoryDto
                {
                    Name = bucket,
                    Files = list.OrderBy(f => f.FilePath, StringComparer.OrdinalIgnoreCase).ToList(),
                });
            }

            if (sectionDir.Subdirectories.Count > 0)
            {
                root.Subdirectories.Add(sectionDir);
            }
        }

        /// <summary>
        /// Normalized through PathUtility, then leading slashes are stripped so the result can be
        /// combined under a root.
        /// </summary>
        internal static string NormalizeRepoRelativeToolPath(string rel)
            => PathUtility.NormalizePath(rel).TrimStart('/');

        /// <summary>
        /// Rejects a blank path, a path that is still rooted after leading slashes are stripped
        /// (for example one with a drive), and a path whose full form does not begin with
        /// projectRootFull under a case-insensitive comparison.
        /// </summary>
        private string ResolveRepoPathInProject(string relativePath, string projectRootFull)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
                throw new InvalidOperationException("Path is required.");

            string rel = NormalizeRepoRelativeToolPath(relativePath);
            if (Path.IsPathRooted(rel))
                throw new InvalidOperationException("Absolute paths are not allowed.");

            string full = Path.GetFullPath(Path.Combine(projectRootFull, rel));
            if (!full.StartsWith(projectRootFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Path escapes the repository root.");

            return full;
        }

        /// <summary>
        /// Throws with a localized message whenever IsGeneratedTsFile reports the path, so the
        /// caller's edit never reaches the file.
        /// </summary>
        private void EnsureNotGeneratedTsPath(string relativePath, ILocalizer t)
        {
            if (IsGeneratedTsFile(relativePath))
                throw new InvalidOperationException(GetGeneratedFileMessage(t, relativePath));
        }

        /// <summary>
        /// Collapses the ten batched operations into five result labels; any other value is labeled
        /// "Edit".
        /// </summary>
        internal static string MapRepoFsOperationToResultKind(BatchedRepoFsOperation op) => op switch
        {
            BatchedRepoFsOperation.AddFile or BatchedRepoFsOperation.AddDirectory => "Add",
            BatchedRepoFsOperation.EditFile or BatchedRepoFsOperation.ReplaceFile => "Edit",
            BatchedRepoFsOperation.DeleteFile or BatchedRepoFsOperation.DeleteDirectory => "Delete",
            BatchedRepoFsOperation.MoveFile or BatchedRepoFsOperation.MoveDirectory => "Move",
            BatchedRepoFsOperation.RenameFile or BatchedRepoFsOperation.RenameDirectory => "Rename",
            _ => "Edit",
        };

        internal static string NormalizeRepoPathForRepoFs(string rel)
            => PathUtility.NormalizePath(rel).TrimStart('/');

        /// <summary>
        /// Disk-only existence check, used by BatchedRepoFsState when it has no planned state for a
        /// path.
        /// </summary>
        internal static bool RepoFsDirExists(string fullPath) => Directory.Exists(fullPath);

        internal static bool RepoFsFileExists(string fullPath) => File.Exists(fullPath);

        /// <summary>
        /// Returns the first non-null of FilePath, SourceFilePath and TargetFilePath, or null when
        /// all three are null.
        /// </summary>
        internal static string? BatchedRepoFsEffectivePath(BatchedRepoFsToolArgsDto args)
            => args.FilePath ?? args.SourceFilePath ?? args.TargetFilePath;

        /// <summary>
        /// Lowercased so that the folder-scope test below works on values prepared the same way.
        /// </summary>
        internal static string NormalizePathForRepoFileContentSearch(string p)
            => PathUtility.NormalizePath(p ?? string.Empty).TrimStart('/').ToLowerInvariant();

        /// <summary>
        /// Slashes are trimmed from both ends of the folder, so "/src/" acts as "src", and a folder
        /// that ends up empty matches nothing. A path matches when it equals the folder or
        /// continues after "folder/".
        /// </summary>
        internal static bool IsPathScopedToRepoFileContentSearchFolder(string lowerPath, string lowerFolder)
        {
            lowerFolder = lowerFolder.Trim('/');
            if (string.IsNullOrWhiteSpace(lowerFolder)) return false;
            if (lowerPath.Equals(lowerFolder, StringComparison.OrdinalIgnoreCase)) return true;
            return lowerPath.StartsWith(lowerFolder + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts either slash kind, strips one leading "./" and then any leading separators, so
        /// "./src/a.ts" and "/src/a.ts" both become "src/a.ts". The resolved path must lie strictly
        /// under the root, so an empty path, which resolves to the root itself, is rejected. The
        /// returned relative path is built from p, not from the resolved path, so "src/../a.ts"
        /// stays in that form even though it resolves to "a.ts".
        /// </summary>
        internal static (string fullPath, string repoRelFs) ResolveRepoRelativeFilePathForForegroundTask(
            string projectRoot,
            string relativeFilePath)
        {
            string p = (relativeFilePath ?? string.Empty).Trim();
            p = p.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            string dotSlash = "." + Path.DirectorySeparatorChar;
            if (p.StartsWith(dotSlash, StringComparison.Ordinal))
                p = p.Substring(dotSlash.Length);
            p = p.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            string projectRootFull = Path.GetFullPath(projectRoot);
            string full = Path.GetFullPath(Path.Combine(projectRootFull, p));
            string prefix = projectRootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                            Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid relative file path.");

            string rel = p.Replace(Path.DirectorySeparatorChar, '/');
            return (full, rel);
        }

        /// <summary>
        /// Splits on '\n', drops one trailing '\r' from each line, and joins the numbered lines
        /// with '\n'. For example, "a\r\nb" starting at 10 gives "10 a\n11 b". A trailing newline
        /// does not add an empty numbered line, so "a\n" gives "1 a", while "\n\n" gives "1 \n2 ".
        /// Null and empty input both return "".
        /// </summary>
        internal static string PrefixLinesWithLineNumbers(string text, int startingAt)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            StringBuilder sb = new StringBuilder();
            int lineNo = startingAt;
            int i = 0;
            while (i < text.Length)
            {
                int lineStart = i;
                while (i < text.Length && text[i] != '\n') i++;
                int lineEnd = i;
                string lineText = text.Substring(lineStart, lineEnd - lineStart);
                if (lineText.EndsWith("\r")) lineText = lineText[..^1];
                // sb is non-empty after the first line because a number is always written, so
                // every later line gets a separator first.
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(lineNo.ToString());
                sb.Append(' ');
                sb.Append(lineText);
                lineNo++;
                // Steps past the newline so the next iteration starts on the following line; at
                // end of text the outer loop exits.
                if (i < text.Length && text[i] == '\n') i++;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Roslyn line numbers start at zero, so 1 is added; any position inside a line yields that
        /// whole line, without its line break.
        /// </summary>
        internal static string FormatTextLineWithOneBasedNumber(SourceText text, int position)
        {
            TextLine line = text.Lines.GetLineFromPosition(position);
            int lineNo = line.LineNumber + 1;
            string lineText = line.ToString();
            return $"{lineNo} {lineText}";
        }

        /// <summary>
        /// The order of checks matters: "Services/Contracts." (5) is tested before the general
        /// "Services/" (4), otherwise contracts would sort as other backend. Blank or unmatched
        /// paths get 999 so they sort last.
        /// </summary>
        internal static int GetSolutionTierSortIndex(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)) return 999;
            string p = filePath.Replace('\\', '/');
            if (p.StartsWith("react-app/", StringComparison.OrdinalIgnoreCase)) return 0;
            if (p.StartsWith("Services/App.Api/Managers/", StringComparison.OrdinalIgnoreCase)) return 1;
            if (p.StartsWith("Services/App.Api/Engines/", StringComparison.OrdinalIgnoreCase)) return 2;
            if (p.StartsWith("Services/App.Api/Accessors/", StringComparison.OrdinalIgnoreCase)) return 3;
            if (p.StartsWith("Services/Contracts.", StringComparison.OrdinalIgnoreCase)) return 5;
            if (p.StartsWith("Services/", StringComparison.OrdinalIgnoreCase)) return 4;
            return 999;
        }

        /// <summary>
        /// Matches the indices from GetSolutionTierSortIndex; 999 and any other value map to
        /// "Other".
        /// </summary>
        internal static string GetTierLabel(int tier) => tier switch
        {
            0 => "Frontend",
            1 => "Managers",
            2 => "Engines",
            3 => "Accessors",
            4 => "Other backend",
            5 => "Contracts",
            _ => "Other",
        };

        /// <summary>
        /// A blank selector returns an empty list without consulting the engine. GetMembers lists
        /// only members declared on this interface symbol, so methods inherited from base
        /// interfaces are not candidates.
        /// </summary>
        internal static List<IMethodSymbol> FindMethodCandidatesByInterfaceSelectorText(INamedTypeSymbol ifaceSymbol, string selectorText)
        {
            if (string.IsNullOrWhiteSpace(selectorText))
                return new List<IMethodSymbol>();
            return SemanticNavigationEngine.FindMethodsBySelector(ifaceSymbol.GetMembers().OfType<IMethodSymbol>(), selectorText);
        }

        /// <summary>
        /// Each undo factory returns a closure that RollbackAsync runs later, and each closure
        /// checks existence first so that running it against a path already gone does nothing. This
        /// one deletes the directory recursively.
        /// </summary>
        private static Func<Task> CreateDeleteDirectoryUndo(string full) => () =>
        {
            if (Directory.Exists(full))
                Directory.Delete(full, true);
            return Task.CompletedTask;
        };

        /// <summary>
        /// Directory.Move throws if full exists again at undo time; RollbackAsync logs that failure
        /// and carries on with the remaining undos.
        /// </summary>
        private static Func<Task> CreateRestoreDirectoryUndo(string backup, string full) => () =>
        {
            if (Directory.Exists(backup))
                Directory.Move(backup, full);
            return Task.CompletedTask;
        };

        private static Func<Task> CreateDeleteFileUndo(string full) => () =>
        {
            if (File.Exists(full))
                File.Delete(full);
            return Task.CompletedTask;
        };

        /// <summary>
        /// Holds the context for one batch. Every field marked null! must be assigned by whoever
        /// creates the state before any member is used.
        /// </summary>
        private sealed class BatchedRepoFsState
        {
            public string projectRootFull = null!;
            public CodingManager owner = null!;
            public ILocalizer t = null!;
            /// <summary>
            /// Keyed by full path, these maps record existence as earlier steps in the batch will
            /// leave it, so a later step sees the effect of an earlier add or delete before the
            /// disk does.
            /// </summary>
            public Dictionary<string, bool> plannedFileExists = null!;
            public Dictionary<string, bool> plannedDirExists = null!;
            public bool codegenWorkspaceReady;
            public string projectRoot = null!;
            /// <summary>
            /// Each entry records the operation index, the operation, the relative path, and the
            /// manager class names found for that file (possibly none).
            /// </summary>
            public List<(int Index, BatchedRepoFsOperation Op, string RelativeFilePath, HashSet<string> ManagerClassNames)> regenRequests = null!;
            /// <summary>
            /// Undo actions are pushed as changes are made and popped in reverse by RollbackAsync.
            /// </summary>
            public Stack<Func<Task>> undoStack = null!;
            public BatchedRepoFsResponseDto response = null!;

            /// <summary>
            /// Works like ResolveRepoPathInProject but uses this batch's projectRootFull and the
            /// RepoFs normalizer.
            /// </summary>
            internal string ResolveRepoPath(string relativePath)
            {
                if (string.IsNullOrWhiteSpace(relativePath))
                    throw new InvalidOperationException("Path is required.");

                string rel = NormalizeRepoPathForRepoFs(relativePath);
                if (Path.IsPathRooted(rel))
                    throw new InvalidOperationException("Absolute paths are not allowed.");

                string full = Path.GetFullPath(Path.Combine(projectRootFull, rel));
                if (!full.StartsWith(projectRootFull, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Path escapes the repository root.");

                return full;
            }

            internal void EnsureNotGeneratedTsPath(string relativePath)
            {
                if (owner.IsGeneratedTsFile(relativePath))
                    throw new InvalidOperationException(owner.GetGeneratedFileMessage(t, relativePath));
            }

            /// <summary>
            /// A planned entry overrides the disk; without one the result comes from File.Exists.
            /// </summary>
            internal bool PlannedFileExists(string fullPath)
                => plannedFileExists.TryGetValue(fullPath, out bool exists) ? exists : RepoFsFileExists(fullPath);

            internal bool PlannedDirExists(string fullPath)
                => plannedDirExists.TryGetValue(fullPath, out bool exists) ? exists : RepoFsDirExists(fullPath);

            internal void SetPlannedFileExists(string fullPath, bool exists)
            {
                plannedFileExists[fullPath] = exists;
            }

            internal void SetPlannedDirExists(string fullPath, bool exists)
            {
                plannedDirExists[fullPath] = exists;
            }

            /// <summary>
            /// Runs at most once per state. RootDir on the shared _global is assigned before
            /// GetSolutionFullPath is called. The ready flag is set only after every step succeeds,
            /// so a failed attempt is retried on the next call.
            /// </summary>
            internal async Task EnsureCodegenWorkspaceAsync()
            {
                if (codegenWorkspaceReady) return;

                owner._global.RootDir = projectRoot;
                await owner._roslyn.EnsureWorkspaceForRoot(owner._global.GetSolutionFullPath());
                owner.AddOptionalLocalProjectIfExists(owner._global);
                codegenWorkspaceReady = true;
            }

            /// <summary>
            /// Queues a request with an empty manager set, for operations that do not need a
            /// manager lookup.
            /// </summary>
            internal void QueueRegen(int index, BatchedRepoFsOperation op, string relativeFilePath)
            {
                regenRequests.Add((index, op, relativeFilePath, new HashSet<string>(StringComparer.OrdinalIgnoreCase)));
            }

            /// <summary>
            /// The workspace is prepared and class names gathered only when TryGetManagerService
            /// returns non-null. The full path is built from _global.RootDir, which
            /// EnsureCodegenWorkspaceAsync set to projectRoot. The request is queued either way.
            /// </summary>
            internal async Task QueueRegenWithManagersAsync(int index, BatchedRepoFsOperation op, string relativeFilePath)
            {
                HashSet<string> managerClassNames = new(StringComparer.OrdinalIgnoreCase);
                if (owner.TryGetManagerService(relativeFilePath) != null)
                {
                    await EnsureCodegenWorkspaceAsync();
                    HashSet<string> names = await owner.GetManagerClassNamesForFileAsync(Path.Combine(owner._global.RootDir, relativeFilePath));
                    foreach (string name in names)
                    {
                        managerClassNames.Add(name);
                    }
                }

                regenRequests.Add((index, op, relativeFilePath, managerClassNames));
            }

            /// <summary>
            /// Runs undos in reverse order, so the latest change is reverted first. A failing undo
            /// is logged and the rest still run, leaving the stack empty. The response is then
            /// marked failed with the root error's message, not with any undo error.
            /// </summary>
            internal async Task RollbackAsync(Exception rootError)
            {
                while (undoStack.Count > 0)
                {
                    Func<Task> undo = undoStack.Pop();
                    try
                    {
                        await undo();
                    }
                    catch (Exception ex)
                    {
                        owner._logger.LogWarning(ex, "BatchedRepoFs rollback operation failed.");
                    }
                }

                response.Success = false;
                response.Error = rootError.Message;
            }

            /// <summary>
            /// Only the file name is kept, so "src/x/a.ts" maps to TsOutputRelative joined with
            /// "a.ts".
            /// </summary>
            internal string GetTsOutputPath(string file)
                => Path.Combine(owner._global.TsOutputRelative, Path.GetFileName(file));
        }
    }
}
