/*
 * Describes one Supabase project by its name, ref and host, along with the same five keys as
 * SupabaseKeysDto. The secret, service role and JWT keys are marked SensitiveData; the others are
 * not.
 */
using Contracts.Domain.Logic;

namespace Contracts.Dto
{
    public class SupabaseProjectDto
    {
        public string ProjectName { get; set; } = string.Empty;
        public string ProjectRef { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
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
