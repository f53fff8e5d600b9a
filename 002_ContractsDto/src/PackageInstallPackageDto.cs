/*
 * Names one package to install: its identifier, an optional version and an optional purpose.
 */
namespace Contracts.Dto;

public class PackageInstallPackageDto
{
    public string PackageIdentifier { get; set; } = string.Empty;
    public string? Version { get; set; }
    public string? Purpose { get; set; }
}
