/*
 * Serves the coding screens of a task: listing and diffing the files changed in a task's worktree,
 * grouping them into a Front End / Back End tree, searching the project's source text, and
 * previewing a batch of repo filesystem operations. The diff methods share one order of steps:
 * resolve the project root, resolve the task's base branch, ask _gitAccessor for the change data,
 * and drop generated config files via IsGeneratedConfigFileDiff. The search entry points hand work
 * to _fileTextEngine. The private helpers in the find region enumerate source files, yield
 * matching lines and do case-insensitive replacement. PreviewBatchedRepoFs only reads the disk: it
 * checks each operation against the current files and reports per-operation items or failures
 * without changing anything.
 */
using Contracts.Domain;
using System.Text.Json;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto;
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Dto.RepoFs;

namespace App.Local.Managers;

/// <summary>
/// Manager for coding operations. Returns DTOs only.
/// </summary>
public partial class CodingManager : IManagerService
{
    /// <summary>
    /// Lists files changed in a task's worktree (relative to base branch) with their diff status.
    /// </summary>
    [RequireAuthenticated]
    public async Task<ListChangedFilesResponseDto> ListChangedFiles(ListChangedFilesRequestDto request)
    {
        var basePath = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);
        var taskBase = await ResolveTaskBaseBranchAsync(request.ProjectId, request.TaskId);
        // The map is keyed by repo-relative path with the diff type as value, and each key becomes
        // one ChangedFileDto.
        var diffMap = _gitAccessor.GetChangedFileMap(basePath, taskBase);

        // Sorting happens before the generated-config filter, so the output is ordered by path
        // ignoring case, e.g. "b.cs" after "A.cs".
        var response = new ListChangedFilesResponseDto
        {
            ChangedFiles = diffMap
                .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Where(kvp => !IsGeneratedConfigFileDiff(kvp.Key))
                .Select(kvp => new ChangedFileDto { RelativePath = kvp.Key, DiffType = kvp.Value })
                .ToList()
        };

        // Config diffs come from a separate lookup and sit beside the file list rather than inside
        // it, since generated config files are filtered out above.
        response.ConfigDiffs = await TryGetTaskConfigDiffsAsync(request.ProjectId, request.TaskId);

        // The response is already built, so awaiting Task.FromResult just returns it unchanged.
        return await Task.FromResult(response);
    }

    /// <summary>
    /// Builds a grouped tree structure for changed files in Front End / Back End groups.
    /// Back End buckets are intentionally powered by GlobalSystemContext path resolution,
    /// not directory-name hardcoding, so changed files always map into an existing bucket.
    /// </summary>
    [RequireAuthenticated]
    public async Task<FileTreeDirectoryDto> GetChangedFilesGroupedTree(GetDiffsRequestDto request)
    {
      var basePath = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);


      // RootDir must be set on the shared _global context before the optional local project is
      // added and before any relative prefix below is read, because every prefix is resolved from
      // this context.
      _global.RootDir = basePath;
      AddOptionalLocalProjectIfExists(_global);
      var taskBase = await ResolveTaskBaseBranchAsync(request.ProjectId, request.TaskId);
      var diffMap = _gitAccessor.GetChangedFileMap(basePath, taskBase);

      // The React prefixes are single values, while the back-end kinds below collect one prefix
      // per service in _global.Services.
      var viewPrefix = Normalize(_global.ReactViewsRelative);
      var componentPrefix = Normalize(_global.ReactComponentsRelative);
      var storePrefix = Normalize(_global.ReactStoresRelative);

      // Blank prefixes are dropped so a service without that folder never produces an empty
      // prefix.
      var managerPrefixes = _global.Services.Select(s => Normalize(s.ManagersRelative)).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
      var enginePrefixes = _global.Services.Select(s => Normalize(s.EnginesRelative)).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
      var accessorPrefixes = _global.Services.Select(s => Normalize(s.AccessorsRelative)).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
      var utilityPrefixes = _global.Services.Select(s => Normalize(s.UtilitiesRelative)).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
      // Contract prefixes come from several context directories that may coincide, so duplicates
      // are removed ignoring case.
      var contractPrefixes = new List<string?>
      {
        _global.ContractsDomainDirRelative,
        _global.DtosDirRelative,
        _global.EnumsDirRelative,
        _global.LogicDirRelative,
        _global.DatabaseDirRelative
      }.Select(Normalize).Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

      // These arrays fix the display order of the buckets in the tree as well as the keys of the
      // dictionaries built from them.
      var frontEndBuckets = new[] { "Views", "Components", "Stores", "Other" };
      var backEndBuckets = new[] { "Managers", "Engines", "Accessors", "Utilities", "Contracts", "Other" };
      // Both maps are pre-filled with an empty list per bucket, and "Other" exists in each group.
      var frontEnd = frontEndBuckets.ToDictionary(b => b, _ => new List<FileTreeFileDto>(), StringComparer.OrdinalIgnoreCase);
      var backEnd = backEndBuckets.ToDictionary(b => b, _ => new List<FileTreeFileDto>(), StringComparer.OrdinalIgnoreCase);

      foreach (var kvp in diffMap)
      {
        var relativePath = kvp.Key;
        // Generated config files are skipped here, as they are in the flat list.
        if (IsGeneratedConfigFileDiff(relativePath))
          continue;

        var rel = Normalize(relativePath);
        var bucket = MapToBucket(rel, viewPrefix, componentPrefix, storePrefix, managerPrefixes, enginePrefixes, accessorPrefixes, utilityPrefixes, contractPrefixes);
        // This test only decides which group an unmatched file goes to; a file matched to a named
        // bucket keeps that bucket's group whatever its path.
        var isFrontEnd = rel.StartsWith("react-app/", StringComparison.OrdinalIgnoreCase)
                         || rel.Equals("react-app", StringComparison.OrdinalIgnoreCase);

        Dictionary<string, List<FileTreeFileDto>> targetMap;
        // Any value from MapToBucket other than the named front-end or back-end buckets is folded
        // into "Other". For example, an unmatched "react-app/src/app.css" goes to Front End/Other,
        // and an unmatched "README.md" goes to Back End/Other.
        if (bucket is "Views" or "Components" or "Stores")
          targetMap = frontEnd;
        else if (bucket is "Managers" or "Engines" or "Accessors" or "Utilities" or "Contracts")
          targetMap = backEnd;
        else
        {
          targetMap = isFrontEnd ? frontEnd : backEnd;
          bucket = "Other";
        }

        if (!targetMap.TryGetValue(bucket, out var targetFiles))
        {
          targetFiles = [];
          targetMap[bucket] = targetFiles;
        }

        // The display name is the last '/' segment of the normalized path, e.g.
        // "react-app/src/views/Home.tsx" gives "Home.tsx", while FilePath keeps the original map
        // key.
        var name = rel.Split('/', StringSplitOptions.None).LastOrDefault() ?? rel;
        targetFiles.Add(new FileTreeFileDto
        {
          Name = name,
          FilePath = relativePath,
          DiffState = kvp.Value
        });
      }

      var root = new FileTreeDirectoryDto { Name = "Changed Files" };

      // Builds one top-level group under root. Buckets are visited in the given order, empty
      // buckets are left out, and the group itself is added only if at least one bucket has files.
      // With no changed files, root therefore has no subdirectories.
      void AddGroup(string groupName, Dictionary<string, List<FileTreeFileDto>> bucketMap, IReadOnlyList<string> orderedBuckets)
      {
        var groupDir = new FileTreeDirectoryDto { Name = groupName };
        foreach (var bucket in orderedBuckets)
        {
          var files = bucketMap.TryGetValue(bucket, out var bucketFiles) ? bucketFiles : new List<FileTreeFileDto>();
          if (files.Count == 0)
            continue;

          groupDir.SubDirectories.Add(new FileTreeDirectoryDto
          {
            Name = bucket,
            Files = files.OrderBy(f => f.FilePath, StringComparer.OrdinalIgnoreCase).ToList()
          });
        }

        if (groupDir.SubDirectories.Count > 0)
          root.SubDirectories.Add(groupDir);
      }

      // Front End is always added before Back End, so when both have files it comes first under
      // root.
      AddGroup("Front End", frontEnd, frontEndBuckets);
      AddGroup("Back End", backEnd, backEndBuckets);

      return root;
    }

    /// <summary>
    /// Gets diffs for the specified files (repo-relative paths).
    /// </summary>
    [RequireAuthenticated]
    public async Task<GetDiffsResponseDto> GetFileDiffs(GetFileDiffsRequestDto request)
    {
        var basePath = await ResolveProjectRootAsync(request.ProjectName, request.ProjectId);

        // The request's own list is replaced with the filtered one, so generated config paths
        // never reach the diff call and the caller's request object is changed too.
        request.FilePaths = request.FilePaths.Where(p => !IsGeneratedConfigFileDiff(p)).ToList();

        var taskBase = await ResolveTaskBaseBranchAsync(request.ProjectId, request.TaskId);
        var diffs = _gitAccessor.GetUnifiedDiffsForFiles(basePath, request.FilePaths, taskBase);
        // Config diffs are attached to the diff result in the same way as in ListChangedFiles.
        diffs.ConfigDiffs = await TryGetTaskConfigDiffsAsync(request.ProjectId, request.TaskId);

        return await Task.FromResult(diffs);
    }

    #region find in codebase
    /// <summary>
    /// Only "react-app/src" and "Services" under the project root are searched, and each is skipped
    /// if absent. If neither exists, the result is an empty list.
    /// </summary>
    private List<string> GetSearchableFiles(string projectRoot)
    {
      var roots = new List<string>();

      var reactRoot = System.IO.Path.Combine(projectRoot, "react-app", "src");
      if (System.IO.Directory.Exists(reactRoot))
        roots.Add(reactRoot);

      var servicesRoot = System.IO.Path.Combine(projectRoot, "Services");
      if (System.IO.Directory.Exists(servicesRoot))
        roots.Add(servicesRoot);

      // Exclusions match a path segment with separators on both sides, so a file named
      // ".gitignore" is not excluded but anything inside a ".git" folder is. Path.GetExtension
      // includes the leading dot, e.g. ".tsx", and that is what AllowedExtensions is checked
      // against.
      return roots
          .SelectMany(root => System.IO.Directory.EnumerateFiles(root, "*.*", System.IO.SearchOption.AllDirectories))
          .Where(path => !path.Contains(System.IO.Path.DirectorySeparatorChar + ".git" + System.IO.Path.DirectorySeparatorChar))
          .Where(path => !path.Contains(System.IO.Path.DirectorySeparatorChar + "node_modules" + System.IO.Path.DirectorySeparatorChar))
          .Where(path => AllowedExtensions.Contains(System.IO.Path.GetExtension(path)))
          .ToList();
    }

    /// <summary>
    /// A lazy iterator: files are opened one at a time only as the caller enumerates, and matches
    /// come out in file order, then line order.
    /// </summary>
    private IEnumerable<(string FilePath, int LineNumber, string LineContent)> FindMatchesInFiles(
        List<string> files,
        string find)
    {
      foreach (var filePath in files)
      {
        var lineNumber = 0;

        foreach (var line in System.IO.File.ReadLines(filePath))
        {
          // The line number is incremented before the checks, so numbers are 1-based and count
          // every line, including lines that do not match.
          lineNumber++;

          // An empty or null query yields nothing, though each file is still read through line by
          // line.
          if (string.IsNullOrEmpty(find))
            continue;

          // Matching is a substring test ignoring case, and the whole line is returned, not just
          // the matched part.
          if (line.IndexOf(find, StringComparison.OrdinalIgnoreCase) < 0)
            continue;

          yield return (filePath, lineNumber, line);
        }
      }
    }

    /// <summary>
    /// Replaces every non-overlapping occurrence of find ignoring case and adds the number of
    /// replacements to count. Count is not reset, so a caller can total it across many inputs. An
    /// empty or null find returns input unchanged and leaves count alone.
    /// </summary>
    private static string ReplaceAllIgnoreCase(string input, string find, string replace, ref int count)
    {
      if (string.IsNullOrEmpty(find))
        return input;

      var startIndex = 0;
      var output = new System.Text.StringBuilder();
      var remaining = input;

      while (true)
      {
        // Each pass searches from the start of what is left, because the consumed prefix has
        // already been cut off below, so startIndex stays 0.
        var matchIndex = remaining.IndexOf(find, startIndex, StringComparison.OrdinalIgnoreCase);
        if (matchIndex < 0)
        {
          output.Append(remaining);
          break;
        }

        output.Append(remaining.Substring(0, matchIndex));
        output.Append(replace);
        count++;

        // Scanning resumes after the whole match, which keeps matches from overlapping. For
        // example, "aXbxc" with find "x" and replace "-" gives "a-b-c" and adds 2 to count, while
        // "aaa" with find "aa" gives one replacement followed by "a".
        remaining = remaining.Substring(matchIndex + find.Length);
        startIndex = 0;
      }

      return output.ToString();
    }

    #endregion

    /// <summary>
    /// Performs a full-text search for the specified query within the project.
    /// </summary>
    /// <param name="request">The request containing the project name and the text to search for.</param>
    /// <returns>A <see cref="FullTextSearchResponseDto"/> containing the search results found in the project.</returns>
    [RequireAuthenticated]
    public async Task<FullTextSearchResponseDto> FullTextSearch(FullTextSearchRequestDto request)
    {
      // The root comes from the project name alone, and no file path limit is passed, so the whole
      // project is searched.
      var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        // The engine's message is discarded here; FindInCodebase is the variant that returns it.
        var (results, _) = await _fileTextEngine.SearchAsync(projectRoot, request.Query, null);

      return new FullTextSearchResponseDto
      {
        Results = results
      };
    }

    /// <summary>
    /// Finds all occurrences of a specified text query within the project's source files.
    /// </summary>
    /// <param name="request">An object containing the search parameters, including the project name, the text query to locate, and an optional
    /// file path to constrain the search.</param>
    /// <returns>A response object containing the search results and a message describing the result.</returns>
    [RequireAuthenticated]
      public async Task<FindInCodebaseResponseDto> FindInCodebase(FindInCodebaseRequestDto request)
    {
      var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        // Unlike FullTextSearch, the optional FilePath is forwarded to narrow the search, and the
        // engine's message is passed back to the caller.
        var (results, message) = await _fileTextEngine.SearchAsync(projectRoot, request.Query, request.FilePath);
      return new FindInCodebaseResponseDto
      {
        Results = results,
        Message = message
      };
    }

    /// <summary>
    /// Validates and previews a batch of repo filesystem operations before any mutation occurs.
    /// Returns original/new contents for text operations so the client can show real inline diffs.
    /// </summary>
    [RequireAuthenticated]
    public async Task<BatchedRepoFsPreviewResponseDto> PreviewBatchedRepoFs(BatchedRepoFsPreviewRequestDto request)
    {
        var t = await _localizerFactory.CreateAsync();
        // Success stays false only for the two request-level checks below. Once the loop starts,
        // the response always ends with Success true, and each operation's outcome is in Items or
        // Failures.
        var response = new BatchedRepoFsPreviewResponseDto { Success = false };

        if (request == null || string.IsNullOrWhiteSpace(request.ProjectName))
        {
            response.Error = t.T(LocalStringKey.Common_ProjectNameRequired);
            return response;
        }

        if (request.Operations == null || request.Operations.Count == 0)
        {
            response.Error = "At least one operation is required.";
            return response;
        }

        var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
        // The full root path is computed once and used for every path check and absolute-path
        // conversion in the loop.
        var projectRootFull = Path.GetFullPath(projectRoot);

        for (int i = 0; i < request.Operations.Count; i++)
        {
            var op = request.Operations[i];
            // The fallback args object lets this line run for a null entry; the null check inside
            // the try then records the failure for this index.
            var args = op?.Args ?? new BatchedRepoFsToolArgsDto();

            // Each operation is checked on its own and any exception becomes a failure for its
            // index, so one bad operation never stops the rest. Checks look at the disk as it is
            // now, not as earlier operations would leave it. For example, AddFile then EditFile on
            // the same new path gives an item and a "File does not exist" failure, and two AddFile
            // operations for one new path both succeed.
            try
            {
                if (op == null)
                    throw new InvalidOperationException("Operation is null.");

                // Every file path field present is checked against the project root before the
                // switch, whatever the operation uses.
                if (!string.IsNullOrWhiteSpace(args.FilePath))
                    EnsureRepoRelativePathSafe(args.FilePath!, projectRootFull);
                if (!string.IsNullOrWhiteSpace(args.SourceFilePath))
                    EnsureRepoRelativePathSafe(args.SourceFilePath!, projectRootFull);
                if (!string.IsNullOrWhiteSpace(args.TargetFilePath))
                    EnsureRepoRelativePathSafe(args.TargetFilePath!, projectRootFull);

                string? originalContent = null;
                string? newContent = null;
                string? title = null;
                string? pathDisplay = null;

                switch (op.Operation)
                {
                    case BatchedRepoFsOperation.AddFile:
                    {
                        if (string.IsNullOrWhiteSpace(args.FilePath))
                            throw new InvalidOperationException("AddFile requires filePath.");
                        var normalizedPath = NormalizeRepoRelativePathForDisplay(args.FilePath!);
                        var absPath = ToAbsoluteRepoPath(normalizedPath, projectRootFull);
                        if (File.Exists(absPath))
                            throw new InvalidOperationException("File already exists.");

                        title = Path.GetFileName(normalizedPath);
                        pathDisplay = normalizedPath;
                        newContent = args.NewContent ?? string.Empty;
                        break;
                    }
                    case BatchedRepoFsOperation.EditFile:
                    case BatchedRepoFsOperation.ReplaceFile:
                    {
                        if (string.IsNullOrWhiteSpace(args.FilePath))
                            throw new InvalidOperationException("Edit/Replace requires filePath.");

                        var normalizedPath = NormalizeRepoRelativePathForDisplay(args.FilePath!);
                        var absPath = ToAbsoluteRepoPath(normalizedPath, projectRootFull);
                        if (!File.Exists(absPath))
                            throw new InvalidOperationException("File does not exist.");

                        // Original content is read only for Edit/Replace, so these are the only
                        // items that carry both sides for an inline diff.
                        originalContent = File.ReadAllText(absPath);

                        // For EditFile v1:
                        // - If unifiedDiff is provided and newContent is absent, apply in memory to produce newContent.
                        // - Otherwise require newContent (full resulting content).
                        if (!string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                            newContent = _diffEngine.ApplyUnifiedDiff(originalContent, args.UnifiedDiff!, normalizedPath);
                        else
                            newContent = args.NewContent ?? string.Empty;

                        title = Path.GetFileName(normalizedPath);
                        pathDisplay = normalizedPath;
                        break;
                    }
                    case BatchedRepoFsOperation.DeleteFile:
                    {
                        if (string.IsNullOrWhiteSpace(args.FilePath))
                            throw new InvalidOperationException("DeleteFile requires filePath.");
                        var normalizedPath = NormalizeRepoRelativePathForDisplay(args.FilePath!);
                        var absPath = ToAbsoluteRepoPath(normalizedPath, projectRootFull);
                        if (!File.Exists(absPath))
                            throw new InvalidOperationException("File does not exist.");

                        // A delete item carries no content, so both OriginalContent and NewContent
                        // stay null.
                        title = Path.GetFileName(normalizedPath);
                        pathDisplay = normalizedPath;
                        break;
                    }
                    case BatchedRepoFsOperation.MoveFile:
                    case BatchedRepoFsOperation.RenameFile:
                    {
                        if (string.IsNullOrWhiteSpace(args.SourceFilePath) || string.IsNullOrWhiteSpace(args.TargetFilePath))
                            throw new InvalidOperationException("Move/Rename file requires sourceFilePath and targetFilePath.");

                        var srcRel = NormalizeRepoRelativePathForDisplay(args.SourceFilePath!);
                        var dstRel = NormalizeRepoRelativePathForDisplay(args.TargetFilePath!);
                        var srcAbs = ToAbsoluteRepoPath(srcRel, projectRootFull);
                        var dstAbs = ToAbsoluteRepoPath(dstRel, projectRootFull);
                        if (!File.Exists(srcAbs))
                            throw new InvalidOperationException("Source file does not exist.");
                        if (File.Exists(dstAbs))
                            throw new InvalidOperationException("Target file already exists.");

                        // The title comes from the source name, and the display shows both ends,
                        // e.g. "a/x.cs -> b/x.cs".
                        title = Path.GetFileName(srcRel);
                        pathDisplay = srcRel + " -> " + dstRel;
                        break;
                    }
                    case BatchedRepoFsOperation.AddDirectory:
                    {
                        if (string.IsNullOrWhiteSpace(args.DirectoryPath))
                            throw new InvalidOperationException("AddDirectory requires directoryPath.");
                        var normalizedPath = NormalizeRepoRelativePathForDisplay(args.DirectoryPath!);
                        var absPath = ToAbsoluteRepoPath(normalizedPath, projectRootFull);
                        if (Directory.Exists(absPath))
                            throw new InvalidOperationException("Directory already exists.");

                        // Trimming the trailing '/' keeps the title from being empty, since
                        // Path.GetFileName of "src/new/" is "" while that of "src/new" is "new".
                        title = Path.GetFileName(normalizedPath.TrimEnd('/'));
                        pathDisplay = normalizedPath;
                        break;
                    }
                    case BatchedRepoFsOperation.DeleteDirectory:
                    {
                        if (string.IsNullOrWhiteSpace(args.DirectoryPath))
                            throw new InvalidOperationException("DeleteDirectory requires directoryPath.");
                        // Only an explicit true passes; false or null is rejected.
                        if (args.ConfirmDelete != true)
                            throw new InvalidOperationException("DeleteDirectory requires confirmDelete=true.");

                        var normalizedPath = NormalizeRepoRelativePathForDisplay(args.DirectoryPath!);
                        var absPath = ToAbsoluteRepoPath(normalizedPath, projectRootFull);
                        if (!Directory.Exists(absPath))
                            throw new InvalidOperationException("Directory does not exist.");
                        // Any entry, file or subfolder, makes the directory count as non-empty and
                        // fails the preview.
                        if (Directory.EnumerateFileSystemEntries(absPath).Any())
                            throw new InvalidOperationException("DeleteDirectory only supports empty directories.");

                        title = Path.GetFileName(normalizedPath.TrimEnd('/'));
                        pathDisplay = normalizedPath;
                        break;
                    }
                    case BatchedRepoFsOperation.MoveDirectory:
                    case BatchedRepoFsOperation.RenameDirectory:
                    {
                        if (string.IsNullOrWhiteSpace(args.SourceDirectoryPath) || string.IsNullOrWhiteSpace(args.TargetDirectoryPath))
                            throw new InvalidOperationException("Move/Rename directory requires sourceDirectoryPath and targetDirectoryPath.");

                        var srcRel = NormalizeRepoRelativePathForDisplay(args.SourceDirectoryPath!);
                        var dstRel = NormalizeRepoRelativePathForDisplay(args.TargetDirectoryPath!);
                        var srcAbs = ToAbsoluteRepoPath(srcRel, projectRootFull);
                        var dstAbs = ToAbsoluteRepoPath(dstRel, projectRootFull);
                        if (!Directory.Exists(srcAbs))
                            throw new InvalidOperationException("Source directory does not exist.");
                        if (Directory.Exists(dstAbs))
                            throw new InvalidOperationException("Target directory already exists.");

                        title = Path.GetFileName(srcRel.TrimEnd('/'));
                        pathDisplay = srcRel + " -> " + dstRel;
                        break;
                    }
                    default:
                        // Enum values with no case here, including ones added later, become a
                        // per-item failure rather than an error for the whole batch.
                        throw new InvalidOperationException($"Unsupported operation: {op.Operation}");
                }

                // Index records the position in the request, so the client can line items and
                // failures back up with its operations even when some are missing from Items.
                response.Items.Add(new BatchedRepoFsPreviewItemDto
                {
                    Index = i,
                    Operation = op.Operation,
                    Title = title ?? op.Operation.ToString(),
                    ActionTag = GetActionTag(op.Operation),
                    PathDisplay = pathDisplay ?? string.Empty,
                    OriginalContent = originalContent,
                    NewContent = newContent
                });
            }
            catch (Exception ex)
            {
                response.Failures.Add(new BatchedRepoFsPreviewFailureDto
                {
                    Index = i,
                    Summary = op == null ? $"(null op @ {i})" : op.Operation.ToString(),
                    Error = ex.Message
                });
            }
        }

        response.Success = true;
        return response;
    }
}
