/*
 * Carries the new name requested for the user.
 */
namespace Contracts.Dto
{
    public class UpdateUserNameDto
    {
        public string NewName { get; set; } = string.Empty;
    }
}
