/*
 * Reads, slices, writes and copies files on the local disk, taking every user-facing message from
 * a localizer created at the start of each call. ReadFile, WriteFile and CopyDirectory throw on
 * bad input or a missing path. ReadFileSlice handles those cases by returning an empty slice whose
 * Message says what was wrong. CopyDirectory walks a tree depth-first, calling itself for each
 * subdirectory.
 */
using System;
using System.IO;
using System.Net.Http;
using Contracts.Domain;
using Contracts.Domain.Logic;
using Microsoft.Extensions.Logging;
using App.Local.Utilities.I18n;
namespace App.Local.Accessors;


public class FileSystemAccessor
{
    private readonly ILogger<FileSystemAccessor> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly LocalizerFactory _localizerFactory;

    public FileSystemAccessor(
        ILogger<FileSystemAccessor> logger, 
        IHttpClientFactory httpClientFactory,
        LocalizerFactory localizerFactory)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _localizerFactory = localizerFactory;
    }
    /// <summary>
    /// Reads the whole file into memory as text. A blank path throws ArgumentException, and a
    /// missing file throws FileNotFoundException carrying the path.
    /// </summary>
    public SimpleFile ReadFile(string filePath)
    {
        var localizer = _localizerFactory.Create();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(
                localizer.T(LocalStringKey.FileSystem_FilePathRequired), 
                nameof(filePath));
        }

        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException(
                string.Format(
                    localizer.T(LocalStringKey.FileSystem_FileNotFound), 
                    filePath), 
                filePath);
        }

        return new SimpleFile
        {
            Name = Path.GetFileName(filePath),
            Path = filePath,
            Content = File.ReadAllText(filePath)
        };
    }

    /// <summary>
    /// Returns lines startLine through endLine, 1-based and inclusive; a null endLine means to the
    /// end of the file. The argument checks run in order, and the first one that fails decides the
    /// Message.
    /// </summary>
    public FileSlice ReadFileSlice(string filePath, int startLine, int? endLine)
    {
        var localizer = _localizerFactory.Create();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = 0,
                TotalLines = 0,
                IsTruncated = false,
                Message = localizer.T(LocalStringKey.FileSystem_FilePathRequired)
            };
        }

        if (!File.Exists(filePath))
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = 0,
                TotalLines = 0,
                IsTruncated = false,
                Message = string.Format(
                    localizer.T(LocalStringKey.FileSystem_FileNotFound), 
                    filePath)
            };
        }

        if (startLine < 1)
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = 0,
                TotalLines = 0,
                IsTruncated = false,
                Message = localizer.T(LocalStringKey.FileSystem_StartLineMustBeAtLeastOne)
            };
        }

        if (endLine.HasValue && endLine.Value < 1)
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = endLine.Value,
                TotalLines = 0,
                IsTruncated = false,
                Message = localizer.T(LocalStringKey.FileSystem_EndLineMustBeAtLeastOne)
            };
        }

        // int.MaxValue stands for "no upper bound", so the range check below and the later
        // Math.Min need no special case for null.
        var requestedEndLine = endLine ?? int.MaxValue;
        if (requestedEndLine < startLine)
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = requestedEndLine,
                TotalLines = 0,
                IsTruncated = false,
                Message = localizer.T(LocalStringKey.FileSystem_EndLineMustBeGteStart)
            };
        }

        int? actualStartLine = null;
        int? actualEndLine = null;
        var totalLines = 0;
        var selectedLineCount = 0;
        var content = new System.Text.StringBuilder();

        foreach (var line in File.ReadLines(filePath))
        {
            totalLines++;
            if (totalLines < startLine || totalLines > requestedEndLine)
            {
                continue;
            }

            // Separators go only between selected lines, so the content has no trailing newline.
            // AppendLine writes Environment.NewLine whatever line endings the file itself uses.
            if (selectedLineCount > 0)
            {
                content.AppendLine();
            }

            content.Append(line);
            actualStartLine ??= totalLines;
            actualEndLine = totalLines;
            selectedLineCount++;
        }

        // An empty file counts as success whatever startLine was. It reports StartLine 1, EndLine
        // 0 and empty content instead of a start-beyond-end message.
        if (!actualStartLine.HasValue && totalLines == 0)
        {
            actualStartLine = 1;
            actualEndLine = 0;
        }

        // The file has lines but none were selected, for example startLine 12 on a 10-line file.
        // EndLine is then clamped to 10.
        if (!actualStartLine.HasValue)
        {
            return new FileSlice
            {
                Content = string.Empty,
                StartLine = startLine,
                EndLine = Math.Min(requestedEndLine, totalLines),
                TotalLines = totalLines,
                IsTruncated = false,
                Message = string.Format(
                    localizer.T(LocalStringKey.FileSystem_StartLineBeyondEnd), 
                    startLine)
            };
        }

        if (!actualEndLine.HasValue)
        {
            actualEndLine = Math.Min(requestedEndLine, totalLines);
        }

        var isTruncated = actualStartLine.Value > 1 || actualEndLine.Value < totalLines;

        return new FileSlice
        {
            Content = content.ToString(),
            StartLine = actualStartLine.Value,
            EndLine = actualEndLine.Value,
            TotalLines = totalLines,
            IsTruncated = isTruncated,
            Message = null
        };
    }

    /// <summary>
    /// Null content throws, while an empty string writes an empty file. Any existing file at the
    /// path is overwritten.
    /// </summary>
    public void WriteFile(string filePath, string content)
    {
        var localizer = _localizerFactory.Create();
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException(
                localizer.T(LocalStringKey.FileSystem_FilePathRequired), 
                nameof(filePath));
        }

        if (content == null)
        {
            throw new ArgumentNullException(
                nameof(content), 
                localizer.T(LocalStringKey.FileSystem_ContentCannotBeNull));
        }

        // Ensure the directory exists before writing the file
        var directory = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current working directory.
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        File.WriteAllText(filePath, content);
    }

    /// <summary>
    /// Copies the files first, then recurses into each subdirectory. With overwrite false, an
    /// existing target file makes CopyTo throw, and files copied before that point stay in place.
    /// </summary>
    public void CopyDirectory(
        string sourceDir, 
        string destDir, 
        bool overwrite = false)
    {
        var localizer = _localizerFactory.Create();
        var dir = new DirectoryInfo(sourceDir);
        // Logs the path as given, its full form and the working directory, since a relative
        // sourceDir is resolved against that directory.
        _logger.LogInformation(
            "Directory being copied: " + 
            sourceDir + 
            ", full: " + 
            Path.GetFullPath(sourceDir));
        _logger.LogInformation(
            "Current working directory: " + 
            Directory.GetCurrentDirectory());
        if (!dir.Exists)
        {
            throw new DirectoryNotFoundException(
                string.Format(
                    localizer.T(LocalStringKey.FileSystem_SourceDirectoryNotFound), 
                    sourceDir));
        }

        // CreateDirectory does nothing when the directory already exists, so copying into an
        // existing tree merges into it.
        Directory.CreateDirectory(destDir);

        foreach (var file in dir.GetFiles())
        {
            var tempPath = Path.Combine(destDir, file.Name);
            file.CopyTo(tempPath, overwrite);
        }

        foreach (var subDir in dir.GetDirectories())
        {
            var tempPath = Path.Combine(destDir, subDir.Name);
            CopyDirectory(subDir.FullName, tempPath, overwrite);
        }
    }
}
