/*
 * Success flag and message; the message is empty unless set.
 */
namespace Contracts.Dto;

public class UpdateThemePreferenceResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}
