/*
 * Handles a client's file-system requests against a project: renaming and moving files, adding,
 * deleting and moving directories, searching text, and reading files whole or by line range. Each
 * path is built by joining a request's relative path onto the root that ProjectPathHelper returns
 * for the project name. Operations that change or remove paths pass the affected relative paths to
 * _gitAccessor.RecordConflictResolutions. File renames and moves also call GenerateForFileAsync on
 * the target path. That method picks enum, DTO or manager-service regeneration from the normalized
 * path and records the generated outputs the same way. Most failures are caught and returned as
 * result objects with Success false or an error message, not thrown to the caller.
 */
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using Contracts.Domain;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace App.Local.Managers
{
    /// <summary>
    /// Provides coding-related operations: front-end artifact regeneration,
    /// file and directory operations (rename/move/delete/add), text search in project, and file reading.
    /// </summary>
    public partial class CodingManager
    {
        /// <summary>
        /// Renames a file in the project and regenerates affected artifacts.
        /// </summary>
        /// <param name="request">
        /// Rename request, including project name, source relative path and target relative path.
        /// </param>
        /// <returns>
        /// A <see cref="CSharpApiGenerationResultDto"/> containing success state, message and changed files.
        /// Failures (generated TypeScript file, missing source, existing target) are reported in the message.
        /// </returns>
        [RequireAuthenticated]
        public async Task<CSharpApiGenerationResultDto> RenameFile(RenameFileRequestDto request)
        {
            // The localizer is created before the try block, so an exception from CreateAsync
            // propagates to the caller instead of becoming a failed result.
            var localizer = await _localizerFactory.CreateAsync();
            var result = new CSharpApiGenerationResultDto();

            try
            {
                // Root and path resolution sit inside the try, so a bad project name or path comes
                // back as Success false with the exception's message.
                var root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var sourcePath = Path.Combine(root, request.SourceRelativeFilePath);
                var targetPath = Path.Combine(root, request.TargetRelativeFilePath);

                // Both paths are checked before any disk access, so a request that touches a
                // generated TypeScript file fails even when the source is missing.
                if (IsGeneratedTsFile(request.SourceRelativeFilePath) || IsGeneratedTsFile(request.TargetRelativeFilePath))
                {
                    // IsGeneratedTsFile is evaluated again only to choose which path the message
                    // names; when both paths match, the source path is reported.
                    var badPath = IsGeneratedTsFile(request.SourceRelativeFilePath)
                        ? request.SourceRelativeFilePath
                        : request.TargetRelativeFilePath;
                    throw new InvalidOperationException(GetGeneratedFileMessage(localizer, badPath));
                }

                // These checks throw instead of returning, so the catch block below turns the
                // localized text into the result's Message with Success false.
                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException(string.Format(localizer.T(LocalStringKey.File_SourceFileNotFound), request.SourceRelativeFilePath));
                }

                // File.Move with two arguments does not overwrite, so this explicit check only
                // replaces the system error with a localized message naming the relative target.
                if (File.Exists(targetPath))
                {
                    throw new InvalidOperationException(string.Format(localizer.T(LocalStringKey.File_TargetFileAlreadyExists), request.TargetRelativeFilePath));
                }

                File.Move(sourcePath, targetPath);
                // Both the old and new relative paths are recorded, and only after the move has
                // succeeded, because any earlier failure jumps to the catch.
                _gitAccessor.RecordConflictResolutions(root, new[] { request.SourceRelativeFilePath, request.TargetRelativeFilePath });

                // Regeneration runs on the target path because the file now lives there. If it
                // throws, the catch reports failure, but the move already done on disk is not
                // undone.
                var generationResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.TargetRelativeFilePath,

                });

                // The generated files are surfaced to the caller even though regeneration does not
                // set this result's Success.
                result.ChangedFiles.AddRange(generationResult.ChangedFiles);

                var message = string.Format(localizer.T(LocalStringKey.File_Renamed), request.SourceRelativeFilePath, request.TargetRelativeFilePath);
                // An empty regeneration leaves the plain rename message. For example, one changed
                // file under src/api appends a sentence that lists that file after a space.
                if (generationResult.ChangedFiles.Any())
                {
                    message += " " + string.Format(localizer.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", generationResult.ChangedFiles));
                }

                result.Success = true;
                result.Message = message;
            }
            catch (Exception ex)
            {
                // Any exception from validation, the move, git recording or regeneration ends
                // here, and only its Message is kept.
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Moves a file within the project and regenerates affected artifacts.
        /// </summary>
        /// <param name="request">
        /// Move request, including project name and source/target relative file paths.
        /// </param>
        /// <returns>
        /// A <see cref="CSharpApiGenerationResultDto"/> containing success state, message and changed files.
        /// Failures (generated TypeScript file, missing source, existing target) are reported in the message.
        /// </returns>
        [RequireAuthenticated]
        public async Task<CSharpApiGenerationResultDto> MoveFile(MoveFileRequestDto request)
        {
            // Follows the same validate, move, record and regenerate sequence as RenameFile; only
            // the key used for the success message differs.
            var localizer = await _localizerFactory.CreateAsync();
            var result = new CSharpApiGenerationResultDto();

            try
            {
                var root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
                var sourcePath = Path.Combine(root, request.SourceRelativeFilePath);
                var targetPath = Path.Combine(root, request.TargetRelativeFilePath);

                if (IsGeneratedTsFile(request.SourceRelativeFilePath) || IsGeneratedTsFile(request.TargetRelativeFilePath))
                {
                    var badPath = IsGeneratedTsFile(request.SourceRelativeFilePath)
                        ? request.SourceRelativeFilePath
                        : request.TargetRelativeFilePath;
                    throw new InvalidOperationException(GetGeneratedFileMessage(localizer, badPath));
                }

                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException(string.Format(localizer.T(LocalStringKey.File_SourceFileNotFound), request.SourceRelativeFilePath));
                }

                if (File.Exists(targetPath))
                {
                    throw new InvalidOperationException(string.Format(localizer.T(LocalStringKey.File_TargetFileAlreadyExists), request.TargetRelativeFilePath));
                }

                File.Move(sourcePath, targetPath);
                _gitAccessor.RecordConflictResolutions(root, new[] { request.SourceRelativeFilePath, request.TargetRelativeFilePath });

                var generationResult = await GenerateForFileAsync(new GenerateFrontEndFileFromBackendRequestDto
                {
                    ProjectName = request.ProjectName,
                    RelativeFilePath = request.TargetRelativeFilePath,

                });

                result.ChangedFiles.AddRange(generationResult.ChangedFiles);

                var message = string.Format(localizer.T(LocalStringKey.Directory_Moved), request.SourceRelativeFilePath, request.TargetRelativeFilePath);
                if (generationResult.ChangedFiles.Any())
                {
                    message += " " + string.Format(localizer.T(LocalStringKey.Coding_RegeneratedFiles), string.Join(", ", generationResult.ChangedFiles));
                }

                result.Success = true;
                result.Message = message;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Adds a directory in the project.
        /// </summary>
        /// <param name="request">
        /// Directory creation request including project name and relative directory path.
        /// </param>
        /// <returns>
        /// An <see cref="OperationResultDto"/> with success and message.
        /// </returns>
        [RequireAuthenticated]
        public async Task<OperationResultDto> AddDirectory(AddDirectoryRequestDto request)
        {
            var localizer = await _localizerFactory.CreateAsync();
            // Unlike the file operations, the root and the combined path are resolved outside the
            // try, so exceptions from them propagate to the caller.
            var root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var dirPath = Path.Combine(root, request.RelativeDirectoryPath);
            try
            {
                // Directory.CreateDirectory succeeds silently on an existing directory, so this
                // check is what makes a duplicate request report failure.
                if (Directory.Exists(dirPath))
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(localizer.T(LocalStringKey.Directory_AlreadyExists), request.RelativeDirectoryPath)
                    };
                }

                // Missing intermediate directories are created as well. No path is recorded with
                // _gitAccessor for an addition, unlike the delete and move operations.
                Directory.CreateDirectory(dirPath);

                return new OperationResultDto
                {
                    Success = true,
                    Message = string.Format(localizer.T(LocalStringKey.Directory_Added), request.RelativeDirectoryPath)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Deletes a directory from the project after explicit confirmation.
        /// </summary>
        /// <param name="request">
        /// Directory deletion request including project name, relative path, and confirmation flag.
        /// </param>
        /// <returns>
        /// An <see cref="OperationResultDto"/> with success and message.
        /// </returns>
        [RequireAuthenticated]
        public async Task<OperationResultDto> DeleteDirectory(DeleteDirectoryRequestDto request)
        {
            var localizer = await _localizerFactory.CreateAsync();
            var root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var dirPath = Path.Combine(root, request.RelativeDirectoryPath);
            try
            {
                // Existence is checked before confirmation, so a missing directory reports
                // not-found even when ConfirmDelete is false.
                if (!Directory.Exists(dirPath))
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(localizer.T(LocalStringKey.Directory_NotFound), request.RelativeDirectoryPath)
                    };
                }

                // Nothing is removed unless ConfirmDelete is true; an unconfirmed request returns
                // a localized prompt with Success false.
                if (!request.ConfirmDelete)
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = localizer.T(LocalStringKey.Directory_DeleteConfirmationRequired)
                    };
                }

                // The recursive flag removes all files and subdirectories, not just an empty
                // directory.
                Directory.Delete(dirPath, recursive: true);
                // Only the directory's own relative path is recorded, not each file that was
                // inside it.
                _gitAccessor.RecordConflictResolutions(root, new[] { request.RelativeDirectoryPath });

                return new OperationResultDto
                {
                    Success = true,
                    Message = string.Format(localizer.T(LocalStringKey.Directory_Deleted), request.RelativeDirectoryPath)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Moves a directory to a new location.
        /// </summary>
        /// <param name="request">
        /// Directory move request including project name and source/target relative directory paths.
        /// </param>
        /// <returns>
        /// An <see cref="OperationResultDto"/> with success and message.
        /// </returns>
        [RequireAuthenticated]
        public async Task<OperationResultDto> MoveDirectory(MoveDirectoryRequestDto request)
        {
            var localizer = await _localizerFactory.CreateAsync();
            var root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var sourcePath = Path.Combine(root, request.SourceRelativeDirectoryPath);
            var targetPath = Path.Combine(root, request.TargetRelativeDirectoryPath);
            try
            {
                // A missing source and an existing target are both reported as failed results
                // before Directory.Move runs, each with its own localized message.
                if (!Directory.Exists(sourcePath))
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(localizer.T(LocalStringKey.Directory_SourceNotFound), request.SourceRelativeDirectoryPath)
                    };
                }

                if (Directory.Exists(targetPath))
                {
                    return new OperationResultDto
                    {
                        Success = false,
                        Message = string.Format(localizer.T(LocalStringKey.Directory_TargetAlreadyExists), request.TargetRelativeDirectoryPath)
                    };
                }

                // Moves the whole directory tree in one call. Exceptions such as a cross-volume
                // move or a locked file fall to the catch as a failed result.
                Directory.Move(sourcePath, targetPath);
                // Records the old and new relative directory paths, which is the same recording
                // RenameDirectory gets by delegating here.
                _gitAccessor.RecordConflictResolutions(root, new[] { request.SourceRelativeDirectoryPath, request.TargetRelativeDirectoryPath });

                return new OperationResultDto
                {
                    Success = true,
                    Message = string.Format(localizer.T(LocalStringKey.Directory_Moved), request.SourceRelativeDirectoryPath, request.TargetRelativeDirectoryPath)
                };
            }
            catch (Exception ex)
            {
                return new OperationResultDto { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Renames a directory (same mechanism as <see cref="MoveDirectory"/>; logically a rename).
        /// </summary>
        /// <param name="request">
        /// Directory rename request including project name and source/target relative directory paths.
        /// </param>
        /// <returns>
        /// An <see cref="OperationResultDto"/> with success and message.
        /// </returns>
        [RequireAuthenticated]
        public async Task<OperationResultDto> RenameDirectory(MoveDirectoryRequestDto request) =>
            await MoveDirectory(request);

        /// <summary>
        /// Regenerates C#-to-TypeScript artifacts for a single changed file.
        /// </summary>
        /// <param name="request">
        /// Request containing project name and changed relative file path.
        /// </param>
        /// <returns>
        /// A <see cref="CSharpApiGenerationResultDto"/> containing changed generated files.
        /// </returns>
        /// <remarks>
        /// This endpoint applies incremental regeneration rules for service and type source changes.
        /// </remarks>
        public async Task<CSharpApiGenerationResultDto> GenerateForFileAsync(GenerateFrontEndFileFromBackendRequestDto request)
        {
            // The codegen workspace for the project is initialized before any branch runs,
            // whichever kind of regeneration the path selects.
            await this.InitializeCodegenWorkspaceAsync(request.ProjectName);

            var result = new CSharpApiGenerationResultDto();
            // Despite its name, this holds one normalized relative path. The checks below
            // lowercase it, so matching ignores case.
            var changedFiles = PathUtility.NormalizePath(request.RelativeFilePath);
            // Enums are tested first, so a path containing both "/enums/" and "/contracts.dto/"
            // takes this branch. A match needs a slash before the segment, so a path starting
            // directly with "Enums/" does not match.
            if (changedFiles.ToLowerInvariant().Contains("/enums/"))
            {
                result.ChangedFiles.AddRange(await this.RegenerateEnumsAndDtosIfChangedAsync());
            }
            else if (changedFiles.ToLowerInvariant().Contains("/contracts.dto/"))
            {
                // DTO regeneration is requested with a null argument, for whatever that method's
                // null case covers.
                result.ChangedFiles.AddRange(await this.RegenerateDtosIfChangedAsync(null));
            }
            else
            {
                // Any other file regenerates only when TryGetManagerService returns a service for
                // it. Otherwise ChangedFiles stays empty and the call still reports success.
                var service = this.TryGetManagerService(request.RelativeFilePath);
                if (service != null)
                {
                    // The absolute path for manager regeneration is joined onto _global.RootDir,
                    // not onto a root from ProjectPathHelper.
                    var filePath = Path.Combine(_global.RootDir, request.RelativeFilePath);
                    // Returned names are bare file names, so each is placed under src/api via
                    // CombineAndNormalize before being reported as changed.
                    result.ChangedFiles.AddRange((await this.RegenerateManagersForFileIfChangedAsync(filePath, service.Name)).Select(fileName => PathUtility.CombineAndNormalize(["src", "api", fileName])));

                }
            }

            // Each changed file is recorded as TsOutputRelative plus its file name alone, with the
            // directory part dropped. For example, "src/api/userService.ts" is recorded as
            // Path.Combine(TsOutputRelative, "userService.ts"). This call happens even when the
            // list is empty.
            _gitAccessor.RecordConflictResolutions(
                _global.RootDir,
                result.ChangedFiles.Select(file => Path.Combine(_global.TsOutputRelative, Path.GetFileName(file))));

            // Success is set unconditionally here, because any failure in the steps above
            // propagates as an exception instead of being captured.
            result.Success = true;
            return result;
        }

        /// <summary>
        /// Searches text across files of the project.
        /// </summary>
        /// <param name="request">
        /// Batch search request containing one or more query requests and a project name.
        /// </param>
        /// <returns>
        /// A batch response where each item contains search results and a human-readable message.
        /// </returns>
        [RequireAuthenticated]
        public async Task<FindInCodebaseBatchResponseDto> FindInCodebaseBatch(FindInCodebaseBatchRequestDto request)
        {
            // Nothing in this method catches exceptions, so a failure on any item aborts the whole
            // batch.
            var root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            var batch = new FindInCodebaseBatchResponseDto();
            // Requests are searched one after another, and each adds exactly one response in the
            // same order, so callers can match results to requests by index.
            foreach (var item in request.Requests)
            {
                // An item's FilePath narrows the search scope within the project root, and the
                // engine's message is passed through unchanged.
                var (rows, msg) = await _fileTextEngine.SearchAsync(
                    absRoot: root,
                    query: item.Query,
                    scopeRelativePath: item.FilePath);

                // Rows are materialized into a list so the response holds results instead of a
                // lazy sequence.
                batch.Results.Add(new FindInCodebaseResponseDto
                {
                    Results = rows.ToList(),
                    Message = msg,
                });
            }

            return batch;
        }

        /// <summary>
        /// Reads multiple files in batch.
        /// Each file read request is independent; failures in one file do not fail the whole response.
        /// </summary>
        [RequireAuthenticated]
        public async Task<ReadFilesResponseDto> ReadFiles(ReadFilesRequestDto request)
        {
            var response = new ReadFilesResponseDto();
            foreach (var requestItem in request.Requests)
            {
                // Each item's ProjectName is overwritten with the batch's, so every item in a
                // batch reads from the same project.
                requestItem.ProjectName = request.ProjectName;
                try
                {
                    // ReadFile already turns most read failures into a result. This catch handles
                    // exceptions thrown before its try, such as from the localizer, project root
                    // or path resolution.
                    var result = await this.ReadFile(requestItem);
                    response.Results.Add(result);
                }
                catch (Exception ex)
                {
                    // The fallback entry marks the file as not existing and puts the exception
                    // text in ErrorMessage, so one bad item does not stop the loop.
                    response.Results.Add(new FileContentDto
                    {
                        Name = Path.GetFileName(requestItem.RelativeFilePath),
                        RelativeFilePath = requestItem.RelativeFilePath,
                        Content = null,
                        TotalLineCount = 0,
                        IsTruncated = false,
                        FileExists = false,
                        ErrorMessage = ex.Message
                    });
                }
            }

            return response;
        }

        /// <summary>
        /// Reads a file from the project and returns its content.
        /// </summary>
        /// <param name="request">
        /// Read request containing project name, relative path, optional line range, and line-number rendering option.
        /// </param>
        /// <returns>
        /// A <see cref="FileContentDto"/> containing file content, line boundaries, and status metadata.
        /// </returns>
        [RequireAuthenticated]
        public async Task<FileContentDto> ReadFile(ReadFileRequestDto request)
        {
            var localizer = await _localizerFactory.CreateAsync();
            var root = ProjectPathHelper.GetProjectRoot(request.ProjectName);
            // Path resolution happens outside the try, so its exceptions propagate; when called
            // from ReadFiles, they become that batch entry's error.
            var (absPath, relativePath) = ResolveProjectPath(root, request.RelativeFilePath);

            try
            {
                var rawStart = request.StartLine ?? 1L;
                if (rawStart < 1)
                {
                    rawStart = 1;
                }

                // The long start is clamped to int.MaxValue before the cast, so a huge value
                // cannot wrap to a negative int.
                var clampedStart = rawStart > int.MaxValue ? int.MaxValue : (int)rawStart;
                var endExclusive = request.EndLine;
                int? clampedEnd = null;
                // An EndLine below 1 is ignored and treated as no end, so EndLine 0 with StartLine
                // 1 reads the whole file.
                if (endExclusive.HasValue && endExclusive.Value >= 1)
                {
                    clampedEnd = endExclusive.Value > int.MaxValue ? int.MaxValue : (int)endExclusive.Value;
                }

                var wantSlice = clampedStart > 1 || clampedEnd.HasValue;

                if (wantSlice)
                {
                    var slice = _fileSystemAccessor.ReadFileSlice(absPath, clampedStart, clampedEnd);
                    // A non-blank slice message is treated as failure: content and bounds are
                    // nulled, the total line count is kept, and FileExists is checked again on
                    // disk.
                    if (!string.IsNullOrWhiteSpace(slice.Message))
                    {
                        return new FileContentDto
                        {
                            Name = Path.GetFileName(absPath),
                            RelativeFilePath = relativePath,
                            Content = null,
                            StartLine = null,
                            EndLine = null,
                            TotalLineCount = slice.TotalLines,
                            IsTruncated = false,
                            FileExists = File.Exists(absPath),
                            Message = slice.Message
                        };
                    }

                    var content = slice.Content;
                    if (request.IncludeLineNumber)
                    {
                        // Numbering starts at the slice's actual first line, so the numbers match
                        // the file. Null content is numbered as an empty string.
                        content = AddLineNumbers(content ?? string.Empty, slice.StartLine);
                    }

                    return new FileContentDto
                    {
                        Name = Path.GetFileName(absPath),
                        RelativeFilePath = relativePath,
                        Content = content,
                        StartLine = slice.StartLine,
                        EndLine = slice.EndLine,
                        TotalLineCount = slice.TotalLines,
                        IsTruncated = slice.IsTruncated,
                        FileExists = true,
                        Message = null
                    };
                }

                // Full read path: the line count comes from CountLines on the returned content,
                // and it also serves as EndLine, so an empty file reports whatever CountLines
                // gives for it.
                var file = _fileSystemAccessor.ReadFile(absPath);
                var totalLines = CountLines(file.Content);
                string? fullContent = file.Content;
                if (request.IncludeLineNumber)
                {
                    fullContent = AddLineNumbers(fullContent ?? string.Empty, 1);
                }

                return new FileContentDto
                {
                    Name = file.Name,
                    RelativeFilePath = relativePath,
                    Content = fullContent,
                    StartLine = 1,
                    EndLine = totalLines,
                    TotalLineCount = totalLines,
                    IsTruncated = false,
                    FileExists = true
                };
            }
            catch (FileNotFoundException)
            {
                // A missing file is reported with FileExists false and a localized message asking
                // to verify the path, not as an error.
                return new FileContentDto
                {
                    Name = Path.GetFileName(absPath),
                    RelativeFilePath = relativePath,
                    Content = null,
                    StartLine = null,
                    EndLine = null,
                    TotalLineCount = 0,
                    IsTruncated = false,
                    FileExists = false,
                    Message = string.Format(localizer.T(LocalStringKey.Coding_FileNotFoundVerifyPath), relativePath)
                };
            }
            catch (Exception ex)
            {
                // Any other exception keeps FileExists true, reports the request's own relative
                // path, and uses ErrorMessage instead of Message.
                return new FileContentDto
                {
                    Name = Path.GetFileName(absPath),
                    RelativeFilePath = request.RelativeFilePath!,
                    Content = null,
                    StartLine = null,
                    EndLine = null,
                    TotalLineCount = 0,
                    IsTruncated = false,
                    FileExists = true,
                    ErrorMessage = ex.Message
                };
            }
        }

    }
}
