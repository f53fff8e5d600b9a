/*
 * Carries the new password, which is marked SensitiveData.
 */
using Contracts.Domain.Logic;

namespace Contracts.Dto
{
    public class UpdateUserPasswordDto
    {
        [SensitiveData]
        public string NewPassword { get; set; } = string.Empty;
    }
}
