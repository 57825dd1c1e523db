using System.Text.Json;

namespace App.Strings;

/// <summary>
/// The catalogue of UI strings of one language, read from the locale data file that ships with the
/// program (Locales/{language}.json beside it: one JSON object of key → text).
/// </summary>
public sealed class LocaleCatalog
{
    private readonly IReadOnlyDictionary<string, string> _texts;

    private LocaleCatalog(string language, IReadOnlyDictionary<string, string> texts)
    {
        Language = language;
        _texts = texts;
    }

    public static string Folder => Path.Combine(AppContext.BaseDirectory, "Locales");

    /// <summary>The languages that have a locale data file, in name order.</summary>
    public static IReadOnlyList<string> Available =>
        Directory.Exists(Folder)
            ? Directory.GetFiles(Folder, "*.json").Select(path => Path.GetFileNameWithoutExtension(path)).Order(StringComparer.Ordinal).ToArray()
            : [];

    public string Language { get; }

    /// <summary>A language without a data file gets an empty catalogue, in which every key reads as its fallback.</summary>
    public static LocaleCatalog Create(string language)
    {
        var path = Path.Combine(Folder, language + ".json");
        var texts = language.Length > 0 && File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? []
            : [];
        return new LocaleCatalog(language, texts);
    }

    /// <summary>The text of <paramref name="key"/>, else the fallback, else the key itself.</summary>
    public string Translate(string key, string? fallback) =>
        _texts.TryGetValue(key, out var text) ? text : fallback ?? key;

    public string TranslatePlural(long count, string one, string many) =>
        Translate(Math.Abs(count) == 1 ? one : many, null);
}
