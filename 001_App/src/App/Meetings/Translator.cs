/*
 * Holds one process-wide catalog and culture and routes every lookup and format call through them.
 * Until Initialize replaces both, lookups use a catalog created from a StringTable entry and
 * formatting uses the invariant culture. Both are plain static members shared by all callers.
 */
using System.Globalization;
using App.Strings;

namespace App.Meetings;

/// <summary>Single Core entry point for formatting user-visible text.</summary>
public static class Translator
{
    private static LocaleCatalog _catalog = LocaleCatalog.Create(StringTable.StringEntry397());

    public static string Language => _catalog.Language;
    public static CultureInfo Culture { get; private set; } = CultureInfo.InvariantCulture;

    public static void Initialize(LocaleCatalog localizer, CultureInfo culture)
    {
        _catalog = localizer;
        Culture = culture;
    }

    public static string Translate(string key) => _catalog.Translate(key, null);
    /// <summary>
    /// The fallback is the first parameter here but is passed second to the catalog.
    /// </summary>
    public static string TranslateWithDefault(string? fallback, string key) => _catalog.Translate(key, fallback);

    public static string Format(string key, params object[] values) =>
        string.Format(Culture, _catalog.Translate(key, null), values);

    /// <summary>
    /// The count is always {0} in the chosen pattern and extra values follow from {1}, e.g.
    /// FormatPlural(3, one, many, name) formats with [3, name].
    /// </summary>
    public static string FormatPlural(long count, string one, string many, params object[] values)
    {
        var singular = _catalog.TranslatePlural(count, one, many);
        return values.Length == 0
            ? string.Format(Culture, singular, count)
            : string.Format(Culture, singular, [count, .. values]);
    }

    // Keeps generated string extraction off ordinary runtime formatting calls.
    public static string Passthrough(string key) => key;
}
