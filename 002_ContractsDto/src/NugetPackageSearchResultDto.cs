/*
 * Returns NuGet search hits with a success flag and an optional message.
 */
namespace Contracts.Dto;

public class NugetPackageSearchResultDto
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<NugetPackageSearchItemDto> Packages { get; set; } = new();
}
