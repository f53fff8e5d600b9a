/*
 * Input for updating a Supabase project's auth site URL and redirect URLs for a given user.
 */
namespace Contracts.Domain.Logic;

public class UpdateSupabaseAuthArgs
{
    public Guid UserId { get; set; }
    public string ProjectRef { get; set; } = string.Empty;
    public string SiteUrl { get; set; } = string.Empty;
    public IEnumerable<string> RedirectUrls { get; set; } = Enumerable.Empty<string>();
}
