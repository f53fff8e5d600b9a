/*
 * Carries the theme mode the user wants to store.
 */
using Contracts.Domain.Enums;

namespace Contracts.Dto;

public class UpdateThemePreferenceRequestDto
{
    public ThemeMode ThemeMode { get; set; }
}
