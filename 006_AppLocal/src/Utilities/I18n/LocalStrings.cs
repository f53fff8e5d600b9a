namespace App.Local.Utilities.I18n;

public static partial class LocalStrings
{
    /// <summary>
    /// Only ZhTw and EsMx get their own tables; any other preference, including unlisted enum
    /// values, falls back to English.
    /// </summary>
    public static string Get(LocalStringKey key, Contracts.Domain.Enums.LanguagePreference language) => language switch
    {
        Contracts.Domain.Enums.LanguagePreference.ZhTw => GetZh(key),
        Contracts.Domain.Enums.LanguagePreference.EsMx => GetEs(key),
        _ => GetEn(key)
    };
}
