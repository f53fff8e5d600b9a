/*
 * Reports an install for one ecosystem: success and message, the normalized package list, the
 * resolved target project, and an optional NuGet or npm result.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class PackageManagerInstallResultDto
{
    public PackageEcosystem Ecosystem { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
    public List<PackageInstallPackageDto> NormalizedPackages { get; set; } = new();
    public string? ResolvedTargetProject { get; set; }
    public AddNugetPackageResultDto? NugetResult { get; set; }
    public AddNpmPackageResultDto? NpmResult { get; set; }
}
