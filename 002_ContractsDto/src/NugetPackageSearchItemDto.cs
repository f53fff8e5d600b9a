/*
 * Holds one NuGet search hit: id, version, an optional description and the total download count as
 * a long.
 */
namespace Contracts.Dto;

public class NugetPackageSearchItemDto
{
    public string PackageId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string? Description { get; set; }
    public long TotalDownloads { get; set; }
}
