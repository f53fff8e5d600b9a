/*
 * Success flag and message returned after an email change.
 */
namespace Contracts.Dto
{
    public class UpdateUserEmailResponseDto
    {
        public bool Success { get; set; }
        public string Message { get; set; } = string.Empty;
    }
}
