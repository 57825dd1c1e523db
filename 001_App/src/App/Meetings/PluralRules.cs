/*
 * Maps a language tag and a count to a plural category string taken from StringTable, and lists
 * which categories each language group uses. Both public methods reduce the tag through CategoryOf
 * and compare the result with fixed StringTable entries, so a given tag reaches matching branches
 * in each. GetPluralCategory tests the count rules group by group and falls back to a split
 * between the StringEntry1660 and StringEntry1617 entries for any other language.
 */
using App.Strings;

namespace App.Meetings;

/// <summary>Language rules for Core-generated text whose count cannot be chosen in XAML bindings.</summary>
public static class PluralRules
{
    public const string One = "one";
    public const string Few = "few";
    public const string Many = "many";
    public const string Other = "other";

    /// <summary>
    /// Three entries for the StringEntry399 group, four for StringEntry411, and two for every other
    /// language, including the StringEntry407 and StringEntry413 groups.
    /// </summary>
    public static IReadOnlyList<string> GetPluralForms(string language)
    {
        return CategoryOf(language) switch
        {
            var category when category == StringTable.StringEntry399() =>
                [StringTable.StringEntry1660(), StringTable.StringEntry1661(), StringTable.StringEntry1617()],
            var category when category == StringTable.StringEntry411() =>
                [StringTable.StringEntry1660(), StringTable.StringEntry1661(), StringTable.StringEntry1662(), StringTable.StringEntry1617()],
            _ => [StringTable.StringEntry1660(), StringTable.StringEntry1617()]
        };
    }

    public static string GetPluralCategory(string language, long value)
    {
        // The sign is ignored, so -1 takes the same branch as 1.
        var magnitude = Math.Abs(value);
        switch (CategoryOf(language))
        {
            // For these two groups both 0 and 1 take StringEntry1660, while in the default branch
            // only 1 does.
            case var category when (category == StringTable.StringEntry407() || category == StringTable.StringEntry413()) && magnitude <= 1:
                return StringTable.StringEntry1660();
            case var category when category == StringTable.StringEntry407() || category == StringTable.StringEntry413():
                return StringTable.StringEntry1617();
            case var category when category == StringTable.StringEntry399() && magnitude == 1:
                return StringTable.StringEntry1660();
            case var category when category == StringTable.StringEntry399():
                // e.g. 3 gives StringEntry1661, while 5 and 0 give StringEntry1617.
                return magnitude is >= 2 and <= 4 ? StringTable.StringEntry1661() : StringTable.StringEntry1617();
            case var category when category == StringTable.StringEntry411() && magnitude == 1:
                return StringTable.StringEntry1660();
            case var category when category == StringTable.StringEntry411():
                var modulo10 = magnitude % 10;
                var modulo100 = magnitude % 100;
                // The second pattern binds as modulo100 < 12 or > 14 and is joined to the first by
                // &&: 22 gives StringEntry1661, 12 and 13 fail the teen check, and 21 or 25 fail
                // the last-digit check, all giving StringEntry1662.
                return modulo10 is >= 2 and <= 4 && modulo100 is < 12 or > 14 ? StringTable.StringEntry1661() : StringTable.StringEntry1662();
            default:
                return magnitude == 1 ? StringTable.StringEntry1660() : StringTable.StringEntry1617();
        }
    }

    private static string CategoryOf(string language)
    {
        // Only a hyphen splits the tag, so "pt-BR" becomes "pt" while an underscore-separated tag
        // stays whole apart from lowercasing.
        var separator = language.IndexOf('-');
        return (separator < 0 ? language : language[..separator]).ToLowerInvariant();
    }
}
