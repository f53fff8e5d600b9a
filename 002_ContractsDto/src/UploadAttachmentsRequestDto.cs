namespace Contracts.Dto;

/// <summary>
/// Request payload for saving uploaded attachments under the project /data directory.
/// </summary>
public class UploadAttachmentsRequestDto
{
    /// <summary>
    /// Name of the project whose /data folder should receive the uploaded files.
    /// </summary>
    public string ProjectName { get; set; } = string.Empty;

    /// <summary>
    /// Optional subdirectory relative to /data (for example, "inbox" or "support/screens"). Defaults to /data.
    /// </summary>
    public string TargetDirectory { get; set; } = string.Empty;

    /// <summary>
    /// Files to persist on disk.
    /// </summary>
    public List<UploadFileItemDto> Files { get; set; } = new();
}

/// <summary>
/// Represents a single file to be stored from the upload request.
/// </summary>
public class UploadFileItemDto
{
    /// <summary>
    /// Original file name from the client.
    /// </summary>
    public string FileName { get; set; } = string.Empty;

    /// <summary>
    /// Base64-encoded content of the file.
    /// </summary>
    public string Base64Content { get; set; } = string.Empty;

    /// <summary>
    /// Optional MIME type supplied by the client.
    /// </summary>
    public string? ContentType { get; set; }
}
