/*
 * Names one npm package to add; Version is optional, unlike in the NuGet form.
 */
namespace Contracts.Dto;

public class NpmPackageToAddDto
{
    public string PackageName { get; set; } = string.Empty;
    public string? Version { get; set; }
}
