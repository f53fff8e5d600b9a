/*
 * Carries the language preference the user wants to store.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class UpdateLanguagePreferenceRequestDto
{
    public LanguagePreference LanguagePreference { get; set; }
}
