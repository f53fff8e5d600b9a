using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class PackageManagerInstallRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public PackageEcosystem Ecosystem { get; set; }
    /// <summary>
    /// NuGet only: a .csproj path relative to the project root, or "Contracts.Dto".
    /// </summary>
    public string? TargetProject { get; set; }
    public List<PackageInstallPackageDto> Packages { get; set; } = new();
}
