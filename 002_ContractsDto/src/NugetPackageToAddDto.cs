/*
 * Names one NuGet package to add; Version is non-nullable and defaults to empty.
 */
namespace Contracts.Dto;

public class NugetPackageToAddDto
{
    public string PackageId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
