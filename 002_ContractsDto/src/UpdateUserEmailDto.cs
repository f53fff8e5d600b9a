/*
 * Carries the new email address requested for the user.
 */
namespace Contracts.Dto
{
    public class UpdateUserEmailDto
    {
        public string NewEmail { get; set; } = string.Empty;
    }
}
