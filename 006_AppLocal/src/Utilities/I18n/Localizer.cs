using Contracts.Domain.Enums;

namespace App.Local.Utilities.I18n;

public class Localizer : ILocalizer
{
    private readonly LanguagePreference _language;

    public Localizer(LanguagePreference language)
    {
        _language = language;
    }

    public string T(LocalStringKey key) => LocalStrings.Get(key, _language);

    /// <summary>
    /// Looks a key up by its LocalStringKey name; a key with no such member comes back as it is.
    /// </summary>
    public string Translate(string key) =>
        System.Enum.TryParse<LocalStringKey>(key, ignoreCase: true, out var parsed) ? T(parsed) : key;
}
