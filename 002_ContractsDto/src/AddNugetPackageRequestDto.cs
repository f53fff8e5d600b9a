namespace Contracts.Dto;

/// <summary>
/// A non-empty Packages list wins; the single PackageId/Version pair is the older one-package form.
/// </summary>
public class AddNugetPackageRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string? TargetProject { get; set; }
    public string PackageId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public List<NugetPackageToAddDto>? Packages { get; set; }
}
