/*
 * Links a user id string to a Microsoft id string.
 */
namespace Contracts.Dto
{
    public class UpdateMicrosoftAccountInfoRequestDto
    {
        public string UserId { get; set; } = string.Empty;
        public string MicrosoftId { get; set; } = string.Empty;
    }
}
