/*
 * Returns the file tree rendered as plain text, with an optional message.
 */
namespace Contracts.Dto;

public class GetStructuredPlainTextFileTreeResponseDto
{
    public string PlainTextTree { get; set; } = string.Empty;
    public string? Message { get; set; }
}
