/*
 * Holds one set of Supabase keys. The secret, service role and JWT keys are marked SensitiveData;
 * the publishable and anon keys are not.
 */
using Contracts.Domain.Logic;

namespace Contracts.Dto
{
    public class SupabaseKeysDto
    {
        public string PublishableKey { get; set; } = string.Empty;

        [SensitiveData]
        public string SecretKey { get; set; } = string.Empty;

        public string AnonKey { get; set; } = string.Empty;

        [SensitiveData]
        public string ServiceRoleKey { get; set; } = string.Empty;

        [SensitiveData]
        public string JwtKey { get; set; } = string.Empty;
    }
}
