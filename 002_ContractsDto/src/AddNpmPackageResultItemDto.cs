/*
 * Reports the outcome of adding one npm package: name, version, success and message.
 */
namespace Contracts.Dto;

public class AddNpmPackageResultItemDto
{
    public string PackageName { get; set; } = string.Empty;
    public string? Version { get; set; }
    public bool Success { get; set; }
    public string? Message { get; set; }
}
