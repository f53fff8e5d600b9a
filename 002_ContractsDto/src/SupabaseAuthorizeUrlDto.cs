/*
 * Holds a single URL string, which is empty until set.
 */
namespace Contracts.Dto
{
    public class SupabaseAuthorizeUrlDto
    {
        public string Url { get; set; } = string.Empty;
    }
}
