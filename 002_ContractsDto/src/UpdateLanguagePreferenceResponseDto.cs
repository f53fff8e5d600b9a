/*
 * Success flag and message. Message has no default, so it starts null.
 */
namespace Contracts.Dto;

public class UpdateLanguagePreferenceResponseDto
{
    public bool Success { get; set; }
    public string Message { get; set; }
}
