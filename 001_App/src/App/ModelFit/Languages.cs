/*
 * Holds a fixed table of language rows and answers lookups by code. At type initialization, the
 * table is filtered into a list of spoken languages, two translation-target lists split by tier,
 * and a case-insensitive dictionary keyed by code. FindLanguage resolves a code in stages: exact
 * dictionary match first, then a prefix before a '-' or '_' separator, then three-letter forms.
 * GetEnglishName builds on FindLanguage and supplies a display string even when no row matches.
 * All state is read-only after static initialization, so lookups share it without further setup.
 */
using App.Meetings;
using App.Strings;

namespace App.ModelFit;

public static class Languages
{
    /// <summary>
    /// FindLanguage does no special handling of this value, so it resolves only if some row's code
    /// equals it ignoring case.
    /// </summary>
    public const string AutoCode = "auto";

    /// <summary>
    /// Static field initializers run in textual order, so this table must stay declared above every
    /// list and dictionary derived from it, or they would read null during initialization. The
    /// Option0 rows belong to neither translation-target list below. Two rows share the same second
    /// argument, and one row passes null as its fifth argument where the others repeat their first.
    /// </summary>
    private static readonly IReadOnlyList<Language> AllLanguages =
    [
        new(StringTable.StringEntry449(), StringTable.StringEntry527(), Translator.Passthrough(StringTable.StringEntry528()), StringTable.StringEntry528(), StringTable.StringEntry449(), Tier.Option3, false, false),
        new(StringTable.StringEntry451(), StringTable.StringEntry529(), Translator.Passthrough(StringTable.StringEntry530()), StringTable.StringEntry531(), StringTable.StringEntry451(), Tier.Option3, false, false),
        new(StringTable.StringEntry455(), StringTable.StringEntry532(), Translator.Passthrough(StringTable.StringEntry533()), StringTable.StringEntry534(), StringTable.StringEntry455(), Tier.Option3, false, false),
        new(StringTable.StringEntry457(), StringTable.StringEntry535(), Translator.Passthrough(StringTable.StringEntry536()), StringTable.StringEntry537(), StringTable.StringEntry457(), Tier.Option3, false, false),
        new(StringTable.StringEntry459(), StringTable.StringEntry538(), Translator.Passthrough(StringTable.StringEntry539()), StringTable.StringEntry540(), StringTable.StringEntry459(), Tier.Option3, false, false),
        new(StringTable.StringEntry461(), StringTable.StringEntry541(), Translator.Passthrough(StringTable.StringEntry542()), StringTable.StringEntry543(), StringTable.StringEntry461(), Tier.Option3, false, false),
        new(StringTable.StringEntry463(), StringTable.StringEntry544(), Translator.Passthrough(StringTable.StringEntry545()), StringTable.StringEntry546(), StringTable.StringEntry463(), Tier.Option3, false, false),
        new(StringTable.StringEntry465(), StringTable.StringEntry547(), Translator.Passthrough(StringTable.StringEntry548()), StringTable.StringEntry549(), StringTable.StringEntry465(), Tier.Option3, false, false),
        new(StringTable.StringEntry467(), StringTable.StringEntry550(), Translator.Passthrough(StringTable.StringEntry551()), StringTable.StringEntry552(), StringTable.StringEntry467(), Tier.Option3, false, false),
        new(StringTable.StringEntry469(), StringTable.StringEntry553(), Translator.Passthrough(StringTable.StringEntry554()), StringTable.StringEntry555(), StringTable.StringEntry469(), Tier.Option2, false, false),
        new(StringTable.StringEntry471(), StringTable.StringEntry556(), Translator.Passthrough(StringTable.StringEntry557()), StringTable.StringEntry558(), StringTable.StringEntry471(), Tier.Option2, false, false),
        new(StringTable.StringEntry473(), StringTable.StringEntry559(), Translator.Passthrough(StringTable.StringEntry560()), StringTable.StringEntry561(), StringTable.StringEntry473(), Tier.Option2, false, false),
        new(StringTable.StringEntry562(), StringTable.StringEntry563(), Translator.Passthrough(StringTable.StringEntry564()), StringTable.StringEntry565(), StringTable.StringEntry562(), Tier.Option2, true, false),
        new(StringTable.StringEntry566(), StringTable.StringEntry567(), Translator.Passthrough(StringTable.StringEntry568()), StringTable.StringEntry569(), StringTable.StringEntry566(), Tier.Option2, true, false),
        new(StringTable.StringEntry506(), StringTable.StringEntry570(), Translator.Passthrough(StringTable.StringEntry571()), StringTable.StringEntry572(), StringTable.StringEntry506(), Tier.Option2, true, false),
        new(StringTable.StringEntry510(), StringTable.StringEntry570(), Translator.Passthrough(StringTable.StringEntry573()), StringTable.StringEntry574(), null, Tier.Option2, true, false),
        new(StringTable.StringEntry575(), StringTable.StringEntry576(), Translator.Passthrough(StringTable.StringEntry577()), StringTable.StringEntry578(), StringTable.StringEntry575(), Tier.Option1, false, true),
        new(StringTable.StringEntry579(), StringTable.StringEntry580(), Translator.Passthrough(StringTable.StringEntry581()), StringTable.StringEntry582(), StringTable.StringEntry579(), Tier.Option1, false, true),
        new(StringTable.StringEntry583(), StringTable.StringEntry584(), Translator.Passthrough(StringTable.StringEntry585()), StringTable.StringEntry586(), StringTable.StringEntry583(), Tier.Option1, false, false),
        new(StringTable.StringEntry587(), StringTable.StringEntry588(), Translator.Passthrough(StringTable.StringEntry589()), StringTable.StringEntry590(), StringTable.StringEntry587(), Tier.Option1, false, false),
        new(StringTable.StringEntry591(), StringTable.StringEntry592(), Translator.Passthrough(StringTable.StringEntry593()), StringTable.StringEntry594(), StringTable.StringEntry591(), Tier.Option1, false, false),
        new(StringTable.StringEntry524(), StringTable.StringEntry595(), Translator.Passthrough(StringTable.StringEntry596()), StringTable.StringEntry597(), StringTable.StringEntry524(), Tier.Option1, false, false),
        new(StringTable.StringEntry598(), StringTable.StringEntry599(), Translator.Passthrough(StringTable.StringEntry600()), StringTable.StringEntry601(), StringTable.StringEntry598(), Tier.Option1, false, false),
        new(StringTable.StringEntry602(), StringTable.StringEntry603(), Translator.Passthrough(StringTable.StringEntry604()), StringTable.StringEntry604(), StringTable.StringEntry602(), Tier.Option1, false, false),
        new(StringTable.StringEntry523(), StringTable.StringEntry605(), Translator.Passthrough(StringTable.StringEntry606()), StringTable.StringEntry607(), StringTable.StringEntry523(), Tier.Option1, false, true),
        new(StringTable.StringEntry608(), StringTable.StringEntry609(), Translator.Passthrough(StringTable.StringEntry610()), StringTable.StringEntry611(), StringTable.StringEntry608(), Tier.Option1, false, true),
        new(StringTable.StringEntry612(), StringTable.StringEntry613(), Translator.Passthrough(StringTable.StringEntry614()), StringTable.StringEntry615(), StringTable.StringEntry612(), Tier.Option1, false, false),
        new(StringTable.StringEntry616(), StringTable.StringEntry617(), Translator.Passthrough(StringTable.StringEntry618()), StringTable.StringEntry619(), StringTable.StringEntry616(), Tier.Option1, false, false),
        new(StringTable.StringEntry620(), StringTable.StringEntry621(), Translator.Passthrough(StringTable.StringEntry622()), StringTable.StringEntry623(), StringTable.StringEntry620(), Tier.Option1, false, false),
        new(StringTable.StringEntry624(), StringTable.StringEntry625(), Translator.Passthrough(StringTable.StringEntry626()), StringTable.StringEntry627(), StringTable.StringEntry624(), Tier.Option1, false, false),
        new(StringTable.StringEntry628(), StringTable.StringEntry629(), Translator.Passthrough(StringTable.StringEntry630()), StringTable.StringEntry631(), StringTable.StringEntry628(), Tier.Option1, false, false),
        new(StringTable.StringEntry632(), StringTable.StringEntry633(), Translator.Passthrough(StringTable.StringEntry634()), StringTable.StringEntry635(), StringTable.StringEntry632(), Tier.Option1, false, false),
        new(StringTable.StringEntry525(), StringTable.StringEntry636(), Translator.Passthrough(StringTable.StringEntry637()), StringTable.StringEntry638(), StringTable.StringEntry525(), Tier.Option1, false, false),
        new(StringTable.StringEntry639(), StringTable.StringEntry640(), Translator.Passthrough(StringTable.StringEntry641()), StringTable.StringEntry642(), StringTable.StringEntry639(), Tier.Option1, false, false),
        new(StringTable.StringEntry643(), StringTable.StringEntry644(), Translator.Passthrough(StringTable.StringEntry645()), StringTable.StringEntry646(), StringTable.StringEntry643(), Tier.Option1, false, false),
        new(StringTable.StringEntry453(), StringTable.StringEntry647(), Translator.Passthrough(StringTable.StringEntry648()), StringTable.StringEntry649(), StringTable.StringEntry453(), Tier.Option0, false, false),
        new(StringTable.StringEntry475(), StringTable.StringEntry650(), Translator.Passthrough(StringTable.StringEntry651()), StringTable.StringEntry652(), StringTable.StringEntry475(), Tier.Option0, false, false),
        new(StringTable.StringEntry477(), StringTable.StringEntry653(), Translator.Passthrough(StringTable.StringEntry654()), StringTable.StringEntry655(), StringTable.StringEntry477(), Tier.Option0, false, false),
        new(StringTable.StringEntry479(), StringTable.StringEntry656(), Translator.Passthrough(StringTable.StringEntry657()), StringTable.StringEntry658(), StringTable.StringEntry479(), Tier.Option0, false, false),
        new(StringTable.StringEntry481(), StringTable.StringEntry659(), Translator.Passthrough(StringTable.StringEntry660()), StringTable.StringEntry661(), StringTable.StringEntry481(), Tier.Option0, false, false),
        new(StringTable.StringEntry485(), StringTable.StringEntry662(), Translator.Passthrough(StringTable.StringEntry663()), StringTable.StringEntry664(), StringTable.StringEntry485(), Tier.Option0, false, false),
        new(StringTable.StringEntry483(), StringTable.StringEntry665(), Translator.Passthrough(StringTable.StringEntry666()), StringTable.StringEntry667(), StringTable.StringEntry483(), Tier.Option0, false, false),
        new(StringTable.StringEntry522(), StringTable.StringEntry668(), Translator.Passthrough(StringTable.StringEntry669()), StringTable.StringEntry670(), StringTable.StringEntry522(), Tier.Option0, false, false),
        new(StringTable.StringEntry671(), StringTable.StringEntry672(), Translator.Passthrough(StringTable.StringEntry673()), StringTable.StringEntry674(), StringTable.StringEntry671(), Tier.Option0, false, false),
        new(StringTable.StringEntry675(), StringTable.StringEntry676(), Translator.Passthrough(StringTable.StringEntry677()), StringTable.StringEntry678(), StringTable.StringEntry675(), Tier.Option0, false, false),
        new(StringTable.StringEntry679(), StringTable.StringEntry680(), Translator.Passthrough(StringTable.StringEntry681()), StringTable.StringEntry682(), StringTable.StringEntry679(), Tier.Option0, false, false),
        new(StringTable.StringEntry683(), StringTable.StringEntry684(), Translator.Passthrough(StringTable.StringEntry685()), StringTable.StringEntry686(), StringTable.StringEntry683(), Tier.Option0, false, false),
        new(StringTable.StringEntry687(), StringTable.StringEntry688(), Translator.Passthrough(StringTable.StringEntry689()), StringTable.StringEntry690(), StringTable.StringEntry687(), Tier.Option0, false, false),
        new(StringTable.StringEntry691(), StringTable.StringEntry692(), Translator.Passthrough(StringTable.StringEntry693()), StringTable.StringEntry694(), StringTable.StringEntry691(), Tier.Option0, false, false),
        new(StringTable.StringEntry695(), StringTable.StringEntry696(), Translator.Passthrough(StringTable.StringEntry697()), StringTable.StringEntry698(), StringTable.StringEntry695(), Tier.Option0, false, false),
        new(StringTable.StringEntry699(), StringTable.StringEntry700(), Translator.Passthrough(StringTable.StringEntry701()), StringTable.StringEntry702(), StringTable.StringEntry699(), Tier.Option0, false, false)
    ];

    /// <summary>
    /// Keeps rows whose CanBeSpoken is true. The row whose Code equals entry 449 gets sort key 0
    /// and every other row gets 1, so that row leads the list and the rest follow in ordinal
    /// EnglishName order. Ordinal comparison sorts uppercase before lowercase.
    /// </summary>
    private static readonly IReadOnlyList<Language> SpokenLanguages = AllLanguages
        .Where(language => language.CanBeSpoken)
        .OrderBy(language => language.Code == StringTable.StringEntry449() ? 0 : 1)
        .ThenBy(language => language.EnglishName, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// The comparison uses the enum's underlying values, so this keeps Option2 and any tier whose
    /// value is not below Option2's.
    /// </summary>
    private static readonly IReadOnlyList<Language> MainTargets = AllLanguages
        .Where(language => language.Translation >= Tier.Option2)
        .ToArray();

    /// <summary>
    /// Exact equality, so only Option1 rows land here, and the list keeps table order.
    /// </summary>
    private static readonly IReadOnlyList<Language> ExperimentalTargets = AllLanguages
        .Where(language => language.Translation == Tier.Option1)
        .ToArray();

    /// <summary>
    /// ToDictionary throws when two keys collide, and the comparer makes keys that differ only by
    /// case collide. A duplicate code would therefore make the whole type fail to initialize, so
    /// every code in the table must stay unique ignoring case.
    /// </summary>
    private static readonly Dictionary<string, Language> LanguagesByCode = AllLanguages
        .ToDictionary(language => language.Code, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// These four properties expose the precomputed lists as they are, so repeated reads cost
    /// nothing and return the same instances.
    /// </summary>
    public static IReadOnlyList<Language> All => AllLanguages;

    public static IReadOnlyList<Language> Spoken => SpokenLanguages;

    public static IReadOnlyList<Language> MainTranslationTargets => MainTargets;

    public static IReadOnlyList<Language> ExperimentalTranslationTargets => ExperimentalTargets;

    /// <summary>
    /// Returns the matching row, or null when no stage of the lookup finds one; it never throws for
    /// unknown input.
    /// </summary>
    public static Language? FindLanguage(string? code)
    {
        // Null, empty and whitespace-only input all return null before any lookup.
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        // Only the outer whitespace is removed. Letter case is left alone, because the dictionary
        // and the later comparisons already ignore it.
        var normalizedCode = code.Trim();
        // The exact match comes first, so a table code that itself contains a separator or has
        // three letters is never reinterpreted by the fallbacks below.
        if (LanguagesByCode.TryGetValue(normalizedCode, out var exactLanguage))
        {
            return exactLanguage;
        }

        // Only the first '-' or '_' counts. A later separator stays inside the region part, so
        // "xx-yy-zz" gives the region "yy-zz".
        var separatorIndex = normalizedCode.IndexOfAny(['-', '_']);
        // A separator at index 0 leaves no prefix. That case skips this branch and continues to
        // the length check.
        if (separatorIndex > 0)
        {
            // The region is everything after the separator and may be empty, as in "xx-", which
            // then matches none of the special regions.
            var region = normalizedCode[(separatorIndex + 1)..];
            // StartsWith tests the whole trimmed code, not just the part before the separator,
            // against entry 506's text. When that holds and the region equals one of three entries
            // (ignoring case), the code maps to a separate row instead of the plain prefix row.
            if (normalizedCode.StartsWith(StringTable.StringEntry506(), StringComparison.OrdinalIgnoreCase)
                && (region.Equals(StringTable.StringEntry507(), StringComparison.OrdinalIgnoreCase)
                    || region.Equals(StringTable.StringEntry508(), StringComparison.OrdinalIgnoreCase)
                    || region.Equals(StringTable.StringEntry509(), StringComparison.OrdinalIgnoreCase)))
            {
                // The indexer throws KeyNotFoundException if no row has entry 510 as its code, so
                // that row must stay in the table.
                return LanguagesByCode[StringTable.StringEntry510()];
            }

            // For example, "xx-YY" looks up "xx". If the prefix is not a code, the result is null
            // at once, and the three-letter checks below are not tried.
            return LanguagesByCode.TryGetValue(normalizedCode[..separatorIndex], out var languageWithRegion)
                ? languageWithRegion
                : null;
        }

        // Codes of any other length without a separator fall straight through to null.
        if (normalizedCode.Length == 3)
        {
            // The first row in table order whose Iso6392 matches, ignoring case, wins. Rows
            // earlier in the table therefore take precedence if two rows ever share a value.
            var iso6392Language = AllLanguages.FirstOrDefault(language => language.Iso6392.Equals(normalizedCode, StringComparison.OrdinalIgnoreCase));
            if (iso6392Language is not null)
            {
                return iso6392Language;
            }

            // The input is lowered with invariant rules, but == compares ordinally and is
            // case-sensitive. Each entry from 511 to 521 therefore matches only if it is stored in
            // lowercase. Each arm's target code must exist in the dictionary, or the indexer
            // throws.
            var knownIso3Language = normalizedCode.ToLowerInvariant() switch
            {
                var iso3 when iso3 == StringTable.StringEntry511() => LanguagesByCode[StringTable.StringEntry451()],
                var iso3 when iso3 == StringTable.StringEntry512() => LanguagesByCode[StringTable.StringEntry455()],
                var iso3 when iso3 == StringTable.StringEntry513() => LanguagesByCode[StringTable.StringEntry459()],
                var iso3 when iso3 == StringTable.StringEntry514() => LanguagesByCode[StringTable.StringEntry523()],
                var iso3 when iso3 == StringTable.StringEntry515() => LanguagesByCode[StringTable.StringEntry467()],
                var iso3 when iso3 == StringTable.StringEntry516() => LanguagesByCode[StringTable.StringEntry506()],
                var iso3 when iso3 == StringTable.StringEntry517() => LanguagesByCode[StringTable.StringEntry453()],
                var iso3 when iso3 == StringTable.StringEntry518() => LanguagesByCode[StringTable.StringEntry477()],
                var iso3 when iso3 == StringTable.StringEntry519() => LanguagesByCode[StringTable.StringEntry522()],
                var iso3 when iso3 == StringTable.StringEntry520() => LanguagesByCode[StringTable.StringEntry524()],
                var iso3 when iso3 == StringTable.StringEntry521() => LanguagesByCode[StringTable.StringEntry525()],
                _ => null
            };

            // Reached only after the Iso6392 scan finds nothing, so a row's own Iso6392 value
            // overrides any mapping in the switch above.
            if (knownIso3Language is not null)
            {
                return knownIso3Language;
            }
        }

        // Reached when a separator-free code is not three letters, or when a three-letter code
        // matched neither the Iso6392 scan nor the switch.
        return null;
    }

    /// <summary>
    /// Tries FindLanguage first. For null or whitespace input, returns entry 526's text. For any
    /// other unmatched input, returns the argument exactly as passed, untrimmed, so "  xx " comes
    /// back with its spaces.
    /// </summary>
    public static string GetEnglishName(string? code)
        => FindLanguage(code)?.EnglishName ?? (string.IsNullOrWhiteSpace(code) ? StringTable.StringEntry526() : code);
}
