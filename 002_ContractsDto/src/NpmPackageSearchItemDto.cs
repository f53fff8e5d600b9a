/*
 * Holds one npm search hit: package name, version and an optional description.
 */
namespace Contracts.Dto;

public class NpmPackageSearchItemDto
{
    public string PackageName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string? Description { get; set; }
}
