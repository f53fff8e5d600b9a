namespace Contracts.Domain.Enums;

/// <summary>
/// Four language choices; English is zero and so the default value.
/// </summary>
public enum LanguagePreference
{
    English,
    EsMx,
    ZhTw,
    ZhCn
}
