/*
 * Groups several single-file read requests under one project name; the list starts empty.
 */
namespace Contracts.Dto;

public class ReadFilesRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public List<ReadFileRequestDto> Requests { get; set; } = new();
}
