using System.Globalization;
using App.Meetings;
using App.Strings;

namespace EvteFen.Desktop.Localization;

/// <summary>Chooses the UI language and applies it to the culture, the window texts and the Core catalogue.</summary>
public static class UiLanguage
{
    public const string Default = "en";

    /// <summary>The saved language when it has a catalogue, else the system's, else English.</summary>
    public static string Resolve(string? saved)
    {
        var available = LocaleCatalog.Available;
        if (!string.IsNullOrWhiteSpace(saved) && available.Contains(saved))
        {
            return saved;
        }

        var system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return available.Contains(system) ? system : Default;
    }

    public static void Apply(string language)
    {
        var culture = CultureInfo.GetCultureInfo(language);
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        var catalog = LocaleCatalog.Create(language);
        LocalizationManager.Instance.Catalog = catalog;
        Translator.Initialize(catalog, culture);
    }
}
