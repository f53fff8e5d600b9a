namespace Contracts.Dto;

/// <summary>
/// A non-empty Packages list wins; the single PackageName/Version pair is the older one-package form.
/// </summary>
public class AddNpmPackageRequestDto
{
    public string ProjectName { get; set; } = string.Empty;
    public string? PackageName { get; set; }
    public string? Version { get; set; }
    public List<NpmPackageToAddDto>? Packages { get; set; }
}
