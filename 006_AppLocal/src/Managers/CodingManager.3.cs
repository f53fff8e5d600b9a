/*
 * Applies a batch of repository file and directory operations for one project as a single unit,
 * then regenerates generated sources that the changed paths call for. A first pass replays the
 * batch against two case-insensitive "planned existence" maps and rejects the whole request before
 * anything on disk is changed. A second pass performs the operations in order, pushing an undo
 * closure for each one and moving deleted items into a per-call temp folder instead of removing
 * them. Regeneration requests are queued during that pass and run once at the end. Any failure
 * pops the undo stack in reverse so the tree returns to its earlier state.
 */
using App.Local.Accessors;
using App.Local.Engines;
using App.Local.Utilities;
using App.ServiceInvoker.Attributes;
using App.ServiceInvoker.Interfaces;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.CodeSystemContext;
using Contracts.Dto.RepoFs;
using DiffPlex.Model;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Formatting;
using Microsoft.CodeAnalysis.Options;
using Microsoft.Extensions.Logging;

using App.Local.Utilities.I18n;

namespace App.Local.Managers
{
    public partial class CodingManager : IManagerService
    {
        /// <summary>
        /// Returns a response that always has Success false with Error set on failure, and on
        /// success one result per operation, including any regenerated files and conflict warnings.
        /// No exception escapes for a bad operation: validation errors come back as Error with no
        /// per-operation results, and execution errors come back with the results gathered up to
        /// and including the failing one.
        /// </summary>
        [RequireAuthenticated]
        public async Task<BatchedRepoFsResponseDto> BatchedRepoFs(BatchedRepoFsRequestDto request)
        {
            // The localizer serves the project-name error here and is handed to the shared batch
            // state for that state's own messages.
            var t = await _localizerFactory.CreateAsync();
            var response = new BatchedRepoFsResponseDto
            {
                Success = false
            };

            // A null request and a blank project name share one error, so nothing below needs to
            // guard against a null request.
            if (request == null || string.IsNullOrWhiteSpace(request.ProjectName))
            {
                response.Error = t.T(LocalStringKey.Common_ProjectNameRequired);
                return response;
            }

            // An empty operation list is rejected before any project path is resolved.
            if (request.Operations == null || request.Operations.Count == 0)
            {
                response.Error = "At least one operation is required.";
                return response;
            }

            // A null index list keeps every operation, while an empty non-null list falls through
            // to the "No operations were accepted" error below.
            if (request.AcceptedOperationIndexes != null)
            {
                // The indexes refer to positions in the incoming list. Duplicates collapse in the
                // set, and indexes beyond the list match nothing. For example, operations [A, B,
                // C] with accepted {2, 0, 7} become [A, C], and from here on A is index 0 and C is
                // index 1 in every message and result.
                var accepted = new HashSet<int>(request.AcceptedOperationIndexes);
                // The filtered list is written back onto the request, so both passes and the
                // conflict recording below see only the accepted operations.
                request.Operations = request.Operations
                    .Select((op, idx) => new { op, idx })
                    .Where(x => accepted.Contains(x.idx))
                    .Select(x => x.op)
                    .ToList();

                // This case is reached only when every accepted index misses or the list was
                // empty.
                if (request.Operations.Count == 0)
                {
                    response.Error = "No operations were accepted.";
                    return response;
                }
            }

            // The raw root goes to the git accessor at the end, and its full form is the fallback
            // parent when a path has no directory part.
            var projectRoot = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var projectRootFull = Path.GetFullPath(projectRoot);

            // These maps are keyed by full path with case-insensitive comparison, so two spellings
            // that differ only in letter case count as one entry in the plan.
            var plannedFileExists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var plannedDirExists = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // The per-batch helpers below run on the BatchedRepoFsState of CodingManager.9.cs.
            var state = new BatchedRepoFsState
            {
                owner = this,
                t = t,
                projectRoot = projectRoot,
                projectRootFull = projectRootFull,
                plannedFileExists = plannedFileExists,
                plannedDirExists = plannedDirExists,
                response = response
            };
            // These local functions only forward to the shared state, so both passes resolve paths
            // and read or update the plan through one object. The null-forgiving operator passes a
            // possibly null path straight through.
            string ResolveProjectRelativePath(string? relativePath) => state.ResolveRepoPath(relativePath!);
            bool PlannedFileExists(string fullPath) => state.PlannedFileExists(fullPath);
            bool PlannedDirectoryExists(string fullPath) => state.PlannedDirExists(fullPath);
            void SetPlannedFileExists(string fullPath, bool exists) => state.SetPlannedFileExists(fullPath, exists);
            void SetPlannedDirectoryExists(string fullPath, bool exists) => state.SetPlannedDirExists(fullPath, exists);
            // The letter-case conflict check is always made against the full project root,
            // whichever operation calls it.
            void ValidateConflictCaseId(string? relativePath) => EnsureNoLetterCaseConflict(projectRootFull, relativePath);

            // First pass: every operation is checked in order against the plan as updated by the
            // operations before it, so an operation may depend on something an earlier one
            // creates. No file is written here.
            try
            {
                for (var i = 0; i < request.Operations.Count; i++)
                {
                    var op = request.Operations[i];
                    // A null entry stops the batch here, which is why the execution pass can read
                    // op without a null check.
                    if (op == null)
                        throw new InvalidOperationException($"Operation at index {i} is null.");

                    // Missing arguments become an empty object, so a missing path is reported as
                    // "requires ..." with its index rather than as a null reference.
                    var args = op.Args ?? new BatchedRepoFsToolArgsDto();

                    // When the operation yields an identifier, it is checked for a letter-case
                    // clash before the operation itself is validated.
                    var conflictCase = GetConflictCaseIdForOperation(args);
                    if (!string.IsNullOrWhiteSpace(conflictCase))
                        ValidateConflictCaseId(conflictCase);

                    switch (op.Operation)
                    {
                        // Marking the directory as planned makes a second AddDirectory of the same
                        // path later in the batch fail as "already exists".
                        case BatchedRepoFsOperation.AddDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.DirectoryPath))
                                throw new InvalidOperationException($"AddDirectory requires directoryPath (index {i}).");

                            var full = ResolveProjectRelativePath(args.DirectoryPath);
                            if (PlannedDirectoryExists(full))
                                throw new InvalidOperationException($"Directory already exists: {args.DirectoryPath} (index {i}).");

                            SetPlannedDirectoryExists(full, true);
                            break;
                        }

                        case BatchedRepoFsOperation.DeleteDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.DirectoryPath))
                                throw new InvalidOperationException($"DeleteDirectory requires directoryPath (index {i}).");
                            // Only an explicit true passes, so a null flag is refused just like
                            // false.
                            if (args.ConfirmDelete != true)
                                throw new InvalidOperationException($"DeleteDirectory requires confirmDelete=true (index {i}).");

                            var full = ResolveProjectRelativePath(args.DirectoryPath);
                            // The emptiness test that follows reads the real disk, not the plan,
                            // so a file deleted or moved away earlier in the same batch still
                            // counts as content at this point.
                            if (!PlannedDirectoryExists(full))
                                throw new InvalidOperationException($"Directory not found: {args.DirectoryPath} (index {i}).");

                            // Guardrail: only empty directories can be deleted.
                            if (Directory.EnumerateFileSystemEntries(full).Any())
                                throw new InvalidOperationException($"DeleteDirectory only supports empty directories: {args.DirectoryPath} (index {i}).");

                            SetPlannedDirectoryExists(full, false);
                            break;
                        }

                        case BatchedRepoFsOperation.AddFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                                throw new InvalidOperationException($"AddFile requires filePath (index {i}).");

                            var full = ResolveProjectRelativePath(args.FilePath);
                            // The file must be absent from the plan, so adding the same path twice
                            // in one batch, or adding a path that an earlier operation created, is
                            // rejected.
                            if (PlannedFileExists(full))
                                throw new InvalidOperationException($"File already exists: {args.FilePath} (index {i}).");

                            // Parent existence is validated against real FS + previously planned directories.
                            var parent = Path.GetDirectoryName(full) ?? projectRootFull;
                            // The parent passes if either the plan or the disk has it. An
                            // AddDirectory earlier in the batch therefore makes a later AddFile
                            // inside it valid even though the directory does not exist yet.
                            if (!PlannedDirectoryExists(parent) && !Directory.Exists(parent))
                                throw new InvalidOperationException($"Parent directory does not exist for file: {args.FilePath} (index {i}).");

                            SetPlannedFileExists(full, true);
                            break;
                        }

                        case BatchedRepoFsOperation.EditFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                                throw new InvalidOperationException($"EditFile requires filePath (index {i}).");

                            var full = ResolveProjectRelativePath(args.FilePath);
                            // The file only has to exist in the plan, so an AddFile followed by an
                            // EditFile of the same path in one batch is accepted.
                            if (!PlannedFileExists(full))
                                throw new InvalidOperationException($"File not found: {args.FilePath} (index {i}).");

                            var parent = Path.GetDirectoryName(full) ?? projectRootFull;
                            if (!PlannedDirectoryExists(parent) && !Directory.Exists(parent))
                                throw new InvalidOperationException($"Parent directory does not exist for file: {args.FilePath} (index {i}).");

                            // Either unifiedDiff or newContent must be provided.
                            if (string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                                throw new InvalidOperationException($"EditFile requires unifiedDiff or newContent (index {i}).");

                            // This keeps the file marked as present in the plan for any later
                            // operation on the same path.
                            SetPlannedFileExists(full, true);
                            break;
                        }

                        case BatchedRepoFsOperation.ReplaceFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                                throw new InvalidOperationException($"ReplaceFile requires filePath (index {i}).");

                            // Unlike AddFile and EditFile, the target's current existence is not
                            // checked, so both states pass; only the parent directory has to
                            // exist.
                            var full = ResolveProjectRelativePath(args.FilePath);
                            var parent = Path.GetDirectoryName(full) ?? projectRootFull;
                            if (!PlannedDirectoryExists(parent) && !Directory.Exists(parent))
                                throw new InvalidOperationException($"Parent directory does not exist for file: {args.FilePath} (index {i}).");

                            // MVP: treat replace as upsert (create if missing). This keeps the tool forgiving.
                            SetPlannedFileExists(full, true);
                            break;
                        }

                        case BatchedRepoFsOperation.DeleteFile:
                        {
                            if (string.IsNullOrWhiteSpace(args.FilePath))
                                throw new InvalidOperationException($"DeleteFile requires filePath (index {i}).");

                            var full = ResolveProjectRelativePath(args.FilePath);
                            // Deleting is allowed only if the file is present in the plan at this
                            // step, so deleting the same path twice in one batch fails on the
                            // second attempt.
                            if (!PlannedFileExists(full))
                                throw new InvalidOperationException($"File not found: {args.FilePath} (index {i}).");

                            SetPlannedFileExists(full, false);
                            break;
                        }

                        case BatchedRepoFsOperation.RenameFile:
                        case BatchedRepoFsOperation.MoveFile:
                        {
                            // RenameFile and MoveFile share one rule set; the enum value only
                            // changes the wording of messages and summaries.
                            if (string.IsNullOrWhiteSpace(args.SourceFilePath) || string.IsNullOrWhiteSpace(args.TargetFilePath))
                                throw new InvalidOperationException($"{op.Operation} requires sourceFilePath and targetFilePath (index {i}).");

                            var src = ResolveProjectRelativePath(args.SourceFilePath);
                            var tgt = ResolveProjectRelativePath(args.TargetFilePath);

                            if (!PlannedFileExists(src))
                                throw new InvalidOperationException($"Source file not found: {args.SourceFilePath} (index {i}).");
                            // A target that already exists in the plan is refused rather than
                            // overwritten.
                            if (PlannedFileExists(tgt))
                                throw new InvalidOperationException($"Target file already exists: {args.TargetFilePath} (index {i}).");

                            var parent = Path.GetDirectoryName(tgt) ?? projectRootFull;
                            if (!PlannedDirectoryExists(parent) && !Directory.Exists(parent))
                                throw new InvalidOperationException($"Target directory does not exist for file: {args.TargetFilePath} (index {i}).");

                            // The source is cleared before the target is set, so a later operation
                            // in the batch can reuse the old path as a new file.
                            SetPlannedFileExists(src, false);
                            SetPlannedFileExists(tgt, true);
                            break;
                        }

                        case BatchedRepoFsOperation.RenameDirectory:
                        case BatchedRepoFsOperation.MoveDirectory:
                        {
                            if (string.IsNullOrWhiteSpace(args.SourceDirectoryPath) || string.IsNullOrWhiteSpace(args.TargetDirectoryPath))
                                throw new InvalidOperationException($"{op.Operation} requires sourceDirectoryPath and targetDirectoryPath (index {i}).");

                            var src = ResolveProjectRelativePath(args.SourceDirectoryPath);
                            var tgt = ResolveProjectRelativePath(args.TargetDirectoryPath);

                            // Only the two directory entries change in the plan; files beneath
                            // either path keep whatever planned state they already had.
                            if (!PlannedDirectoryExists(src))
                                throw new InvalidOperationException($"Source directory not found: {args.SourceDirectoryPath} (index {i}).");
                            if (PlannedDirectoryExists(tgt))
                                throw new InvalidOperationException($"Target directory already exists: {args.TargetDirectoryPath} (index {i}).");

                            var parent = Path.GetDirectoryName(tgt) ?? projectRootFull;
                            if (!PlannedDirectoryExists(parent) && !Directory.Exists(parent))
                                throw new InvalidOperationException($"Target parent directory does not exist: {args.TargetDirectoryPath} (index {i}).");

                            SetPlannedDirectoryExists(src, false);
                            SetPlannedDirectoryExists(tgt, true);
                            break;
                        }

                        default:
                            // An enum value with no case here stops the batch before any file is
                            // changed.
                            throw new InvalidOperationException($"Unsupported operation: {op.Operation} (index {i}).");
                    }
                }
            }
            catch (Exception ex)
            {
                // Validation stops at the first failure and returns its message alone: Results
                // stays empty and the disk has only been read.
                response.Error = ex.Message;
                return response;
            }
            // This mutate tool queues regeneration and flushes it once at batch end
            // (after file I/O succeeds) for determinism.
            var undoStack = new Stack<Func<Task>>();
            // Each queued entry records the operation index, so regenerated files can be credited
            // to the right result later. It also keeps the set of manager method names that a
            // deleted file contained.
            var regenRequests = new List<(int Index, BatchedRepoFsOperation Operation, string FilePathRelative, HashSet<string> ManagerMethodNames)>();
            var codegenWorkspaceReady = false;
            // The state gets the same list and stack instances, so requests it queues land in the
            // list that ApplyQueuedRegenerationAsync reads below.
            state.regenRequests = regenRequests;
            state.undoStack = undoStack;
            state.codegenWorkspaceReady = codegenWorkspaceReady;
            void QueueRegenerationForPath(int index, BatchedRepoFsOperation operation, string relativePath)
                => state.QueueRegen(index, operation, relativePath);
            // A deleted manager file is read for its class names while it still exists.
            Task QueueRegenerationForDeletedFileAsync(int index, BatchedRepoFsOperation operation, string relativePath)
                => state.QueueRegenWithManagersAsync(index, operation, relativePath);

            // Each call gets its own temp folder under a fresh GUID in "N" form, so concurrent
            // batches keep their backups apart.
            var tempRoot = Path.Combine(Path.GetTempPath(), "rIDE", "repo-fs-batch", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempRoot);

            // Second pass: operations run in the same order as validation. Any exception that
            // escapes this try, including one from regeneration or conflict recording, rolls back
            // all completed work.
            try
            {
                for (var i = 0; i < request.Operations.Count; i++)
                {
                    var op = request.Operations[i];
                    var args = op.Args ?? new BatchedRepoFsToolArgsDto();
                    // Each result starts as failed with the bare operation name, so a failure
                    // records at least which operation it was.
                    var opResult = new BatchedRepoFsOperationResultDto
                    {
                        Index = i,
                        Operation = op.Operation,
                        Success = false,
                        Summary = op.Operation.ToString()
                    };

                    try
                    {
                        switch (op.Operation)
                        {
                            case BatchedRepoFsOperation.AddDirectory:
                                {
                                    // The normalized relative path is the one used in summaries
                                    // and regeneration requests; the full path is derived from it.
                                    var rel = NormalizeRelative(args.DirectoryPath);
                                    var full = ResolveProjectRelativePath(rel);
                                    Directory.CreateDirectory(full);

                                    // The undo deletes recursively, so anything later placed
                                    // inside the new directory goes with it. Entries for those
                                    // later items sit above this one on the stack and are undone
                                    // first.
                                    undoStack.Push(() =>
                                    {
                                        try
                                        {
                                            if (Directory.Exists(full))
                                                Directory.Delete(full, recursive: true);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "BatchedRepoFs undo failed deleting directory: {Dir}", full);
                                        }

                                        return Task.CompletedTask;
                                    });

                                    opResult.Success = true;
                                    opResult.Summary = $"AddDirectory {rel}";
                                    QueueRegenerationForPath(i, op.Operation, rel!);
                                    break;
                                }

                            case BatchedRepoFsOperation.DeleteDirectory:
                                {
                                    var rel = NormalizeRelative(args.DirectoryPath);
                                    var full = ResolveProjectRelativePath(rel);

                                    // The index and a GUID in the name keep backups apart even
                                    // when the same path is touched twice in one batch.
                                    var backup = Path.Combine(tempRoot, $"dir-{i}-{Guid.NewGuid():N}");

                                    // Regeneration is queued before the move, while the directory
                                    // is still at its original path.
                                    QueueRegenerationForPath(i, op.Operation, rel!);
                                    // The directory is moved into the temp folder rather than
                                    // deleted, so undo can move it back intact. The backup is
                                    // discarded only when the temp folder is removed at the end.
                                    Directory.Move(full, backup);

                                    undoStack.Push(() =>
                                    {
                                        try
                                        {
                                            // Anything recreated at the original path is removed
                                            // first, because moving a directory onto an existing
                                            // one fails.
                                            if (Directory.Exists(full))
                                                Directory.Delete(full, recursive: true);
                                            if (Directory.Exists(backup))
                                                Directory.Move(backup, full);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "BatchedRepoFs undo failed restoring directory: {Dir}", full);
                                        }

                                        return Task.CompletedTask;
                                    });

                                    opResult.Success = true;
                                    opResult.Summary = $"DeleteDirectory {rel}";
                                    break;
                                }

                            case BatchedRepoFsOperation.AddFile:
                                {
                                    var rel = NormalizeRelative(args.FilePath);
                                    ValidateConflictCaseId(rel);
                                    var full = ResolveProjectRelativePath(rel);

                                    // A null NewContent writes an empty file, and an existing file
                                    // at the path is overwritten.
                                    File.WriteAllText(full, args.NewContent ?? string.Empty);

                                    // The undo entry is pushed only after the write succeeds.
                                    undoStack.Push(() =>
                                    {
                                        try
                                        {
                                            if (File.Exists(full))
                                                File.Delete(full);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "BatchedRepoFs undo failed deleting file: {File}", full);
                                        }

                                        return Task.CompletedTask;
                                    });

                                    QueueRegenerationForPath(i, op.Operation, rel!);
                                    opResult.Success = true;
                                    opResult.Summary = $"AddFile {rel}";
                                    break;
                                }

                            case BatchedRepoFsOperation.EditFile:
                                {
                                    var rel = NormalizeRelative(args.FilePath);
                                    ValidateConflictCaseId(rel);
                                    var full = ResolveProjectRelativePath(rel);
                                    // The disk is checked again here because validation accepts a
                                    // file that an earlier AddFile in the plan creates, and this
                                    // also catches a file removed by another process in between.
                                    if (!File.Exists(full))
                                        throw new InvalidOperationException($"File not found: {rel}");

                                    var backup = Path.Combine(tempRoot, $"file-{i}-{Guid.NewGuid():N}");
                                    // The backup copy and the undo entry both come before any
                                    // write, so a diff that fails to apply still has the original
                                    // content restored on rollback.
                                    File.Copy(full, backup, overwrite: true);

                                    undoStack.Push(() =>
                                    {
                                        try
                                        {
                                            if (File.Exists(backup))
                                                File.Copy(backup, full, overwrite: true);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "BatchedRepoFs undo failed restoring file: {File}", full);
                                        }

                                        return Task.CompletedTask;
                                    });

                                    // A diff is applied only when NewContent is null. If both are
                                    // given, NewContent wins and the diff is ignored.
                                    if (!string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                                    {
                                        var original = File.ReadAllText(full);
                                        // The diff is applied to the current text. If it cannot be
                                        // applied, the exception rolls back the whole batch.
                                        var patched = _diffEngine.ApplyUnifiedDiff(original, args.UnifiedDiff, rel);
                                        File.WriteAllText(full, patched);
                                    }
                                    else if (args.NewContent != null)
                                    {
                                        File.WriteAllText(full, args.NewContent);
                                    }
                                    else
                                    {
                                        throw new InvalidOperationException($"EditFile requires unifiedDiff or newContent: {rel}");
                                    }

                                    QueueRegenerationForPath(i, op.Operation, rel!);
                                    opResult.Success = true;
                                    opResult.Summary = $"EditFile {rel}";
                                    break;
                                }

                            case BatchedRepoFsOperation.ReplaceFile:
                                {
                                    var rel = NormalizeRelative(args.FilePath);
                                    ValidateConflictCaseId(rel);
                                    var full = ResolveProjectRelativePath(rel);

                                    // The existence captured here decides whether undo restores
                                    // the backup or deletes a file this operation created.
                                    var existed = File.Exists(full);
                                    var backup = Path.Combine(tempRoot, $"file-{i}-{Guid.NewGuid():N}");

                                    if (existed)
                                        File.Copy(full, backup, overwrite: true);

                                    undoStack.Push(() =>
                                    {
                                        try
                                        {
                                            if (existed)
                                            {
                                                if (File.Exists(backup))
                                                    File.Copy(backup, full, overwrite: true);
                                            }
                                            else
                                            {
                                                if (File.Exists(full))
                                                    File.Delete(full);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "BatchedRepoFs undo failed for replaceFile: {File}", full);
                                        }

                                        return Task.CompletedTask;
                                    });

                                    if (!string.IsNullOrWhiteSpace(args.UnifiedDiff) && args.NewContent == null)
                                    {
                                        // Validation accepts ReplaceFile on a missing path because
                                        // it works as an upsert. A diff-only request for a missing
                                        // file therefore fails only here and rolls back everything
                                        // before it.
                                        if (!File.Exists(full))
                                            throw new InvalidOperationException($"Cannot apply unified diff because file does not exist: {rel}");

                                        var original = File.ReadAllText(full);
                                        var patched = _diffEngine.ApplyUnifiedDiff(original, args.UnifiedDiff, rel);
                                        File.WriteAllText(full, patched);
                                    }
                                    else
                                    {
                                        // Without a usable diff, the content is written whole; a
                                        // null NewContent leaves an empty file.
                                        File.WriteAllText(full, args.NewContent ?? string.Empty);
                                    }

                                    QueueRegenerationForPath(i, op.Operation, rel!);
                                    opResult.Success = true;
                                    opResult.Summary = $"ReplaceFile {rel}";
                                    break;
                                }

                            case BatchedRepoFsOperation.DeleteFile:
                                {
                                    var rel = NormalizeRelative(args.FilePath);
                                    ValidateConflictCaseId(rel);
                                    var full = ResolveProjectRelativePath(rel);

                                    var backup = Path.Combine(tempRoot, $"file-{i}-{Guid.NewGuid():N}");

                                    // Unlike the other cases, this request is awaited, because it
                                    // must read the file before the move below takes it away.
                                    await QueueRegenerationForDeletedFileAsync(i, op.Operation, rel!);
                                    // The file is moved into the temp folder rather than deleted,
                                    // so undo can put it back.
                                    File.Move(full, backup);

                                    undoStack.Push(() =>
                                    {
                                        try
                                        {
                                            // Any file recreated at the original path is removed
                                            // first, because File.Move fails when the destination
                                            // exists.
                                            if (File.Exists(full))
                                                File.Delete(full);
                                            if (File.Exists(backup))
                                                File.Move(backup, full);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "BatchedRepoFs undo failed restoring file: {File}", full);
                                        }

                                        return Task.CompletedTask;
                                    });

                                    opResult.Success = true;
                                    opResult.Summary = $"DeleteFile {rel}";
                                    break;
                                }

                            case BatchedRepoFsOperation.RenameFile:
                            case BatchedRepoFsOperation.MoveFile:
                                {
                                    var srcRel = NormalizeRelative(args.SourceFilePath);
                                    var tgtRel = NormalizeRelative(args.TargetFilePath);
                                    // Both ends are checked for a letter-case clash, since the
                                    // target name is new to the project.
                                    ValidateConflictCaseId(srcRel);
                                    ValidateConflictCaseId(tgtRel);
                                    var src = ResolveProjectRelativePath(srcRel);
                                    var tgt = ResolveProjectRelativePath(tgtRel);

                                    // Regeneration is queued for the target path only, where the
                                    // file will be after the move.
                                    QueueRegenerationForPath(i, op.Operation, tgtRel!);
                                    // The move does not overwrite, so a target that appeared on
                                    // disk after validation makes the batch fail and roll back.
                                    File.Move(src, tgt);

                                    undoStack.Push(() =>
                                    {
                                        try
                                        {
                                            // The undo moves the file back only if it is still at
                                            // the target; otherwise it does nothing.
                                            if (File.Exists(tgt))
                                                File.Move(tgt, src);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "BatchedRepoFs undo failed for file rename/move: {Source} -> {Target}", srcRel, tgtRel);
                                        }

                                        return Task.CompletedTask;
                                    });

                                    opResult.Success = true;
                                    opResult.Summary = $"{op.Operation} {srcRel} -> {tgtRel}";
                                    break;
                                }

                            case BatchedRepoFsOperation.RenameDirectory:
                            case BatchedRepoFsOperation.MoveDirectory:
                                {
                                    var srcRel = NormalizeRelative(args.SourceDirectoryPath);
                                    var tgtRel = NormalizeRelative(args.TargetDirectoryPath);
                                    var src = ResolveProjectRelativePath(srcRel);
                                    var tgt = ResolveProjectRelativePath(tgtRel);

                                    QueueRegenerationForPath(i, op.Operation, tgtRel!);
                                    // Unlike the file cases, the execution pass runs no
                                    // letter-case check on directory paths; only the first-pass
                                    // check by operation applies to them.
                                    Directory.Move(src, tgt);

                                    undoStack.Push(() =>
                                    {
                                        try
                                        {
                                            // The undo moves the directory back only if it is
                                            // still at the target.
                                            if (Directory.Exists(tgt))
                                                Directory.Move(tgt, src);
                                        }
                                        catch (Exception ex)
                                        {
                                            _logger.LogError(ex, "BatchedRepoFs undo failed for directory rename/move: {Source} -> {Target}", srcRel, tgtRel);
                                        }

                                        return Task.CompletedTask;
                                    });

                                    opResult.Success = true;
                                    opResult.Summary = $"{op.Operation} {srcRel} -> {tgtRel}";
                                    break;
                                }

                            default:
                                throw new InvalidOperationException($"Unsupported operation: {op.Operation} (index {i}).");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The failed result is added before the rethrow, so the response shows
                        // which operation broke and why.
                        opResult.Success = false;
                        opResult.Error = ex.Message;
                        response.Results.Add(opResult);

                        // Rethrowing hands control to the outer catch, which runs the rollback;
                        // operations after this one are never attempted.
                        throw;
                    }

                    response.Results.Add(opResult);
                }

                // Regenerate enums/DTOs/manager-service files once, only when changes are implicated.
                var regeneratedByIndex = await ApplyQueuedRegenerationAsync(request.ProjectName, regenRequests);

                // Each result takes the files credited to its index, with duplicates that differ
                // only in letter case removed.
                foreach (var r in response.Results)
                {
                    if (regeneratedByIndex.TryGetValue(r.Index, out var files) && files.Any())
                        r.RegeneratedFiles.AddRange(files.Distinct(StringComparer.OrdinalIgnoreCase));
                }

                // Paths from the operations are passed as given, while regenerated files are
                // normalized first. AddDirectory and AddFile entries with blank paths add nothing.
                var conflictWarnings = _gitAccessor.RecordConflictResolutions(
                    projectRoot,
                    request.Operations
                        .SelectMany(op =>
                        {
                            var args = op.Args;
                            // AddDirectory falls to the default arm and contributes no path.
                            string?[] paths = op.Operation switch
                            {
                                BatchedRepoFsOperation.AddFile
                                or BatchedRepoFsOperation.EditFile
                                or BatchedRepoFsOperation.ReplaceFile
                                or BatchedRepoFsOperation.DeleteFile => [args?.FilePath],
                                BatchedRepoFsOperation.RenameFile
                                or BatchedRepoFsOperation.MoveFile => [args?.SourceFilePath, args?.TargetFilePath],
                                BatchedRepoFsOperation.DeleteDirectory => [args?.DirectoryPath],
                                BatchedRepoFsOperation.RenameDirectory
                                or BatchedRepoFsOperation.MoveDirectory => [args?.SourceDirectoryPath, args?.TargetDirectoryPath],
                                _ => Array.Empty<string?>()
                            };

                            return paths
                                .Where(path => !string.IsNullOrWhiteSpace(path))
                                .Cast<string>();
                        })
                        .Concat(regeneratedByIndex.Values
                            .SelectMany(files => files)
                            .Select(NormalizeRelative)));

                if (conflictWarnings.Count > 0)
                {
                    // Results cannot be empty here, because the batch has at least one operation
                    // and each successful one adds a result, so the warnings go onto the final
                    // result's summary.
                    var lastResult = response.Results[response.Results.Count - 1];
                    lastResult.Summary = lastResult.Summary + "\n" + FormatConflictResolutionWarnings(conflictWarnings);
                }

                // Error is cleared explicitly so a success response never carries a message.
                response.Success = true;
                response.Error = null;
            }
            catch (Exception ex)
            {
                // Undo in reverse order for operations that succeeded before the failure.
                while (undoStack.Count > 0)
                {
                    // Each undo runs in its own try, so one failed restore does not stop the rest
                    // of the stack from unwinding.
                    try
                    {
                        var undo = undoStack.Pop();
                        // Undos run from most recent to oldest, so AddDirectory "a" then AddFile
                        // "a/x.cs" then a failure first deletes "a/x.cs" and then "a".
                        await undo();
                    }
                    catch (Exception undoEx)
                    {
                        _logger.LogError(undoEx, "BatchedRepoFs undo failed.");
                    }
                }

                // Results still hold the entries added before the failure, so a caller sees
                // success flags on operations that were rolled back.
                response.Success = false;
                response.Error = ex.Message;
            }
            finally
            {
                try
                {
                    // The temp folder goes on success and failure alike, which discards the delete
                    // backups once the batch is settled.
                    if (Directory.Exists(tempRoot))
                        Directory.Delete(tempRoot, recursive: true);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "BatchedRepoFs cleanup failed deleting temp directory: {TempDir}", tempRoot);
                }
            }

            return response;
        }

        /// <summary>
        /// Runs the queued regeneration once for the batch and returns a map from operation index
        /// to the generated files credited to it. Indexes with nothing credited are left out of the
        /// map.
        /// </summary>
        private async Task<Dictionary<int, List<string>>> ApplyQueuedRegenerationAsync(
            string projectName,
            List<(int Index, BatchedRepoFsOperation Operation, string FilePathRelative, HashSet<string> ManagerMethodNames)> regenRequests)
        {
            var regeneratedByIndex = new Dictionary<int, List<string>>();
            // With nothing queued, the method returns an empty map without setting up the codegen
            // workspace.
            if (regenRequests == null || regenRequests.Count == 0)
                return regeneratedByIndex;

            await InitializeCodegenWorkspaceAsync(projectName);

            // Both directory settings and every request path go through the same normalization
            // before the prefix comparison, so separators and casing are compared in one form.
            var enumsDir = NormalizeRelativeForCompare(_global.EnumsDirRelative);
            var dtoDir = NormalizeRelativeForCompare(_global.DtosDirRelative);

            var touchesEnums = regenRequests.Any(r =>
                IsPathUnder(NormalizeRelativeForCompare(r.FilePathRelative), enumsDir));

            var touchesDtos = regenRequests.Any(r =>
                IsPathUnder(NormalizeRelativeForCompare(r.FilePathRelative), dtoDir));

            // Manager work is needed either when a deleted file reported method names or when a
            // request path resolves to a manager service.
            var touchesManagers = regenRequests.Any(r =>
                r.ManagerMethodNames.Count > 0 || TryGetManagerService(r.FilePathRelative) != null);

            var regeneratedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var managerRegeneratedByIndex = new Dictionary<int, List<string>>();

            // Enum changes regenerate enums and DTOs together, so the DTO-only branch runs only
            // when no request touches the enums directory.
            if (touchesEnums)
            {
                var changed = await RegenerateEnumsAndDtosIfChangedAsync();
                foreach (var f in changed)
                    regeneratedFiles.Add(f);
            }
            else if (touchesDtos)
            {
                var changed = await RegenerateDtosIfChangedAsync(null);
                foreach (var f in changed)
                    regeneratedFiles.Add(f);
            }

            if (touchesManagers)
            {
                // Each request is handled on its own, so files regenerated or deleted for it are
                // kept per index as well as in the batch-wide set.
                foreach (var r in regenRequests)
                {
                    var changedForRequest = new List<string>();

                    var svc = TryGetManagerService(r.FilePathRelative);
                    if (svc != null)
                    {
                        // The absolute manager path is built from the global root directory, not
                        // from the project root that BatchedRepoFs resolved.
                        var managerFileAbs = Path.Combine(_global.RootDir, r.FilePathRelative);
                        var managerChanged = await RegenerateManagersForFileIfChangedAsync(managerFileAbs, svc.Name);
                        changedForRequest.AddRange(managerChanged);
                        foreach (var f in changedForRequest)
                            regeneratedFiles.Add(f);
                    }

                    // Generated files for methods of a deleted manager are removed and reported as
                    // regenerated for that request.
                    var deleted = DeleteGeneratedManagerFiles(r.ManagerMethodNames);
                    foreach (var f in deleted)
                    {
                        regeneratedFiles.Add(f);
                        changedForRequest.Add(f);
                    }

                    if (changedForRequest.Count > 0)
                        managerRegeneratedByIndex[r.Index] = changedForRequest;
                }
            }

            // Enum directory first, then DTO directory, then manager work decides each request's
            // credit. A path under the enums directory is never also credited with manager files.
            foreach (var r in regenRequests)
            {
                var rel = NormalizeRelativeForCompare(r.FilePathRelative);
                var perRequest = new List<string>();

                if (touchesEnums && IsPathUnder(rel, enumsDir))
                {
                    // Only these exact file names count, compared without regard to case. For
                    // example, if enum regeneration changed "Enums.ts" alone, a request under the
                    // enums directory gets ["Enums.ts"].
                    if (regeneratedFiles.Contains("Enums.ts")) perRequest.Add("Enums.ts");
                    if (regeneratedFiles.Contains("AppDtos.ts")) perRequest.Add("AppDtos.ts");
                }
                else if (touchesDtos && IsPathUnder(rel, dtoDir))
                {
                    if (regeneratedFiles.Contains("AppDtos.ts")) perRequest.Add("AppDtos.ts");
                }
                else if (touchesManagers && managerRegeneratedByIndex.TryGetValue(r.Index, out var managerRegen))
                {
                    perRequest.AddRange(managerRegen);
                }

                if (perRequest.Count > 0)
                {
                    // When several requests share one index, their files accumulate in a single
                    // list.
                    if (!regeneratedByIndex.TryGetValue(r.Index, out var list))
                    {
                        list = new List<string>();
                        regeneratedByIndex[r.Index] = list;
                    }

                    list.AddRange(perRequest);
                }
            }

            // The map may be empty even after regeneration ran, when nothing changed or no file
            // name matched.
            return regeneratedByIndex;
        }
    }
}
