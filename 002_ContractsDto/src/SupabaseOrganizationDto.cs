/*
 * Pairs an organization's id with its name; both default to empty strings.
 */
namespace Contracts.Dto;

public class SupabaseOrganizationDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
}
