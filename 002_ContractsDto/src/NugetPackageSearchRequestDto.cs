/*
 * Searches NuGet for Query; Take defaults to 20 and IncludePrerelease to false.
 */
namespace Contracts.Dto;

public class NugetPackageSearchRequestDto
{
    public string Query { get; set; } = string.Empty;
    public int Take { get; set; } = 20;
    public bool IncludePrerelease { get; set; }
}
