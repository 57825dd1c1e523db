using App.Strings;
using EvteFen.Desktop.Localization;

namespace EvteFen.Desktop;

/// <summary>The windows' view of the UI string catalogue that <see cref="UiLanguage.Apply"/> sets.</summary>
public sealed class LocalizationManager
{
    public static LocalizationManager Instance { get; } = new();

    internal LocaleCatalog Catalog { get; set; } = LocaleCatalog.Create(UiLanguage.Default);

    public string Language => Catalog.Language;

    public string this[string key] => Catalog.Translate(key, null);
}
