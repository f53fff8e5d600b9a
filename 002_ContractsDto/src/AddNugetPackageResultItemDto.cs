/*
 * Reports the outcome of adding one NuGet package: id, version, success flag and message.
 */
namespace Contracts.Dto;

public class AddNugetPackageResultItemDto
{
    public string PackageId { get; set; } = string.Empty;
    public string? Version { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
}
