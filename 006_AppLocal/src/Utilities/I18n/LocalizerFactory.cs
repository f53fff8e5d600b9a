/*
 * Every localizer it hands out is fixed to English; the async form completes at once.
 */
using Contracts.Domain.Enums;

namespace App.Local.Utilities.I18n;

public class LocalizerFactory
{
    public ILocalizer Create() => new Localizer(LanguagePreference.English);

    public Task<ILocalizer> CreateAsync() => Task.FromResult(Create());
}
