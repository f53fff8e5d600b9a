/*
 * Returns one FileContentDto per file read; the list starts empty rather than null.
 */
namespace Contracts.Dto;

public class ReadFilesResponseDto
{
    public List<FileContentDto> Results { get; set; } = new();
}
