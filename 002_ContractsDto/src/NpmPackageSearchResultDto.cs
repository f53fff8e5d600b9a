/*
 * Returns npm search hits with a success flag and an optional message.
 */
namespace Contracts.Dto;

public class NpmPackageSearchResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<NpmPackageSearchItemDto> Packages { get; set; } = new();
}
