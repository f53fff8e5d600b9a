/*
 * Searches npm for Query; Take defaults to 20 unless it is set.
 */
namespace Contracts.Dto;

public class NpmPackageSearchRequestDto
{
    public string Query { get; set; } = string.Empty;
    public int Take { get; set; } = 20;
}
