/*
 * Looks up translated text by typed key or by key name.
 */
namespace App.Local.Utilities.I18n;

public interface ILocalizer
{
    string T(LocalStringKey key);
    string Translate(string key);
}
