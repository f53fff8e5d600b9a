/*
 * Holds an access status with an optional HTTP status code and organization slug.
 */
namespace App.Local.Models;

public sealed class SupabaseOrganizationAccessResult
{
    public SupabaseOrganizationAccessStatus Status { get; init; }
    public int? HttpStatusCode { get; init; }
    public string? OrganizationSlug { get; init; }
}
