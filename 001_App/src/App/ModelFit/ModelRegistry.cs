/*
 * Holds a fixed catalog of model entries. Each ModelInfo record carries an id, kind, file name,
 * size, hash, license and attribution strings, plus memory, cost and quality figures.
 * ModelRegistry builds every entry once, in static readonly fields, and groups them as the speech
 * detector, speech models, translation models, language models and image parts. These groups are
 * joined into one All list, which FindById searches. Static fields initialize in textual order, so
 * each list must be declared after every field it reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Meetings;
using App.Strings;

namespace App.ModelFit;

/// <summary>
/// A positional record, so two entries with equal field values compare equal. SizeBytes and
/// MemoryBytes are long because several entries exceed the int range. CanTranslateToEnglish
/// defaults to false and Notes defaults to null. Only one entry in this file sets
/// CanTranslateToEnglish, and none sets Notes.
/// </summary>
public sealed record ModelInfo(string Id , Level Kind , string Name , string EnglishTier , string EnglishSummary , string FileName , long SizeBytes , string Sha256 , string LicenseKey , string LicenseName , string Copyright, string UpstreamUrl, string SourceRepositoryUrl, bool Multilingual, int QualityRating, double RelativeCost, long MemoryBytes, bool CanTranslateToEnglish = false , string? Notes = null)
{
    /// <summary>
    /// The localized tier is recomputed on every read, so the current Translator state is used each
    /// time.
    /// </summary>
    public string Tier
    {
        get
        {
            var tier = EnglishTier;
            // Each of the four known tier values is looked up under the same key entry,
            // StringEntry35, with the English tier passed as the default text.
            if (tier == StringTable.StringEntry69())
                return Translator.TranslateWithDefault(StringTable.StringEntry35(), StringTable.StringEntry69());
            if (tier == StringTable.StringEntry70())
                return Translator.TranslateWithDefault(StringTable.StringEntry35(), StringTable.StringEntry70());
            if (tier == StringTable.StringEntry71())
                return Translator.TranslateWithDefault(StringTable.StringEntry35(), StringTable.StringEntry71());
            if (tier == StringTable.StringEntry72())
                return Translator.TranslateWithDefault(StringTable.StringEntry35(), StringTable.StringEntry72());
            // A tier value outside the four known ones is translated directly, the same way
            // Summary is.
            return Translator.Translate(EnglishTier);
        }
    }
    /// <summary>
    /// Also translated on every read; nothing is cached in the record.
    /// </summary>
    public string Summary => Translator.Translate(EnglishSummary);
    /// <summary>
    /// Joins Id, Sha256 and FileName with the same separator entry twice. For example, Id "a", hash
    /// "h" and file "m.bin" give "a", separator, "h", separator, "m.bin". Two entries sharing an id
    /// and file name still get distinct paths if their hashes differ.
    /// </summary>
    public string ServerRelativePath => $"{Id}{StringTable.StringEntry73()}{Sha256}{StringTable.StringEntry73()}{FileName}";
}

public static class ModelRegistry
{
    public const string WhisperTurboModelId = "whisper-large-v3-turbo";
    public const string HyMtModelId = "hy-mt2-1.8b";
    public const string SileroVadModelId = "silero-vad";
    public const string Qwen4bModelId = "qwen3-4b";
    public const string Qwen17bModelId = "qwen3-1.7b";
    /// <summary>
    /// Declared long so that products such as 11000 * MiB = 11,534,336,000 are computed in long
    /// arithmetic. In int they would overflow past 2,147,483,647.
    /// </summary>
    private const long MiB = 1024L * 1024L;
    /// <summary>
    /// The lone entry of kind Level.Option2, reserving 64 * MiB = 67,108,864 bytes of memory. It is
    /// declared before all because that list reads it through SpeechDetector.
    /// </summary>
    private static readonly ModelInfo speechDetector = new(StringTable.StringEntry99(), Level.Option2, StringTable.StringEntry100(), Translator.Passthrough(StringTable.StringEntry101()), Translator.Passthrough(StringTable.StringEntry102()), StringTable.StringEntry103(), 885098, StringTable.StringEntry104(), StringTable.StringEntry105(), StringTable.StringEntry106(), StringTable.StringEntry107(), StringTable.StringEntry108(), StringTable.StringEntry109(), Multilingual: true, QualityRating: 5, RelativeCost: 0.01, MemoryBytes: 64 * MiB);

    public static ModelInfo SpeechDetector => speechDetector;

    /// <summary>
    /// Four Level.Option0 entries, listed in rising QualityRating order (2, 3, 4, 5). RelativeCost
    /// (0.12 to 2.6) and MemoryBytes (400 to 2300 MiB) rise with it. Only the last entry passes
    /// CanTranslateToEnglish: true.
    /// </summary>
    private static readonly IReadOnlyList<ModelInfo> speechModels =
    [
        new(
            StringTable.StringEntry110(),
            Level.Option0,
            StringTable.StringEntry111(),
            Translator.Passthrough(StringTable.StringEntry69()), Translator.Passthrough(StringTable.StringEntry112()),
            StringTable.StringEntry113(),
            SizeBytes: 59707625,
            StringTable.StringEntry114(),
            StringTable.StringEntry105(),
            StringTable.StringEntry106(),
            StringTable.StringEntry115(),
            StringTable.StringEntry116(),
            StringTable.StringEntry117(),
            Multilingual: true,
            QualityRating: 2,
            RelativeCost: 0.12,
            MemoryBytes: 400 * MiB),
        new(
            StringTable.StringEntry118(),
            Level.Option0,
            StringTable.StringEntry119(),
            Translator.Passthrough(StringTable.StringEntry70()), Translator.Passthrough(StringTable.StringEntry120()),
            StringTable.StringEntry121(),
            SizeBytes: 190085487,
            StringTable.StringEntry122(),
            StringTable.StringEntry105(),
            StringTable.StringEntry106(),
            StringTable.StringEntry115(),
            StringTable.StringEntry123(),
            StringTable.StringEntry117(),
            Multilingual: true,
            QualityRating: 3,
            RelativeCost: 0.35,
            MemoryBytes: 850 * MiB),
        new(
            StringTable.StringEntry124(),
            Level.Option0,
            StringTable.StringEntry125(),
            Translator.Passthrough(StringTable.StringEntry71()), Translator.Passthrough(StringTable.StringEntry126()),
            StringTable.StringEntry127(),
            SizeBytes: 574041195,
            StringTable.StringEntry128(),
            StringTable.StringEntry105(),
            StringTable.StringEntry106(),
            StringTable.StringEntry115(),
            StringTable.StringEntry129(),
            StringTable.StringEntry117(),
            Multilingual: true,
            QualityRating: 4,
            RelativeCost: 1.0,
            MemoryBytes: 1500 * MiB),
        new(
            StringTable.StringEntry130(),
            Level.Option0,
            StringTable.StringEntry131(),
            Translator.Passthrough(StringTable.StringEntry72()), Translator.Passthrough(StringTable.StringEntry132()),
            StringTable.StringEntry133(),
            SizeBytes: 1081140203,
            StringTable.StringEntry134(),
            StringTable.StringEntry105(),
            StringTable.StringEntry106(),
            StringTable.StringEntry115(),
            StringTable.StringEntry135(),
            StringTable.StringEntry117(),
            Multilingual: true,
            QualityRating: 5,
            RelativeCost: 2.6,
            MemoryBytes: 2300 * MiB,
            CanTranslateToEnglish: true)
    ];

    /// <summary>
    /// Exposes the shared list instance directly. The IReadOnlyList type gives callers no way to
    /// add or remove entries.
    /// </summary>
    public static IReadOnlyList<ModelInfo> SpeechModels => speechModels;

    /// <summary>
    /// Two Level.Option1 entries. Both use license entries 97 and 98, where the speech entries use
    /// 105 and 106. The second entry's size, 4,624,648,896, is beyond the int range.
    /// </summary>
    private static readonly IReadOnlyList<ModelInfo> translationModels =
    [
        new(
            StringTable.StringEntry136(),
            Level.Option1,
            StringTable.StringEntry137(),
            Translator.Passthrough(StringTable.StringEntry69()), Translator.Passthrough(StringTable.StringEntry138()),
            StringTable.StringEntry139(),
            SizeBytes: 1133080448,
            StringTable.StringEntry140(),
            StringTable.StringEntry97(),
            StringTable.StringEntry98(),
            StringTable.StringEntry141(),
            StringTable.StringEntry142(),
            StringTable.StringEntry143(),
            Multilingual: true,
            QualityRating: 3,
            RelativeCost: 1.0,
            MemoryBytes: 1700 * MiB),
        new(
            StringTable.StringEntry144(),
            Level.Option1,
            StringTable.StringEntry145(),
            Translator.Passthrough(StringTable.StringEntry146()), Translator.Passthrough(StringTable.StringEntry147()),
            StringTable.StringEntry148(),
            SizeBytes: 4624648896,
            StringTable.StringEntry149(),
            StringTable.StringEntry97(),
            StringTable.StringEntry98(),
            StringTable.StringEntry141(),
            StringTable.StringEntry150(),
            StringTable.StringEntry143(),
            Multilingual: true,
            QualityRating: 4,
            RelativeCost: 3.8,
            MemoryBytes: 5500 * MiB),
    ];

    public static IReadOnlyList<ModelInfo> TranslationModels => translationModels;

    /// <summary>
    /// Built as its own field because it is both published as LanguageModel and placed inside
    /// languageModels. It must stay above languageModels. If the order were swapped, the list would
    /// be built while this field is still null and would hold a null entry.
    /// </summary>
    private static readonly ModelInfo languageModel = new(StringTable.StringEntry151(), Level.Option4, StringTable.StringEntry152(), Translator.Passthrough(StringTable.StringEntry71()), Translator.Passthrough(StringTable.StringEntry153()),
        StringTable.StringEntry154(),
        SizeBytes: 2497280256,
        StringTable.StringEntry155(),
        StringTable.StringEntry97(),
        StringTable.StringEntry98(),
        StringTable.StringEntry156(),
        StringTable.StringEntry157(),
        StringTable.StringEntry158(),
        Multilingual: true,
        QualityRating: 3,
        RelativeCost: 0.65,
        MemoryBytes: 3600 * MiB)
    ;

    /// <summary>
    /// Returns the same instance that sits second in LanguageModels, so reference and value
    /// comparisons against it both match that list element.
    /// </summary>
    public static ModelInfo LanguageModel => languageModel;

    /// <summary>
    /// Four Level.Option4 entries ordered by QualityRating 2 to 5, with the shared languageModel
    /// instance in second place. The first entry is the only one in the whole registry with
    /// Multilingual: false. Because languageModel appears only here, it occurs exactly once in All.
    /// </summary>
    private static readonly IReadOnlyList<ModelInfo> languageModels =
    [
        new(
            StringTable.StringEntry159(),
            Level.Option4,
            StringTable.StringEntry160(),
            Translator.Passthrough(StringTable.StringEntry70()), Translator.Passthrough(StringTable.StringEntry161()),
            StringTable.StringEntry162(),
            SizeBytes: 1107409472,
            StringTable.StringEntry163(),
            StringTable.StringEntry97(),
            StringTable.StringEntry98(),
            StringTable.StringEntry164(),
            StringTable.StringEntry165(),
            StringTable.StringEntry158(),
            Multilingual: false,
            QualityRating: 2,
            RelativeCost: 0.37,
            MemoryBytes: 1900 * MiB),
        LanguageModel,
        new(
            StringTable.StringEntry166(),
            Level.Option4,
            StringTable.StringEntry167(),
            Translator.Passthrough(StringTable.StringEntry146()), Translator.Passthrough(StringTable.StringEntry168()),
            StringTable.StringEntry169(),
            SizeBytes: 5027783488,
            StringTable.StringEntry170(),
            StringTable.StringEntry97(),
            StringTable.StringEntry98(),
            StringTable.StringEntry156(),
            StringTable.StringEntry171(),
            StringTable.StringEntry158(),
            Multilingual: true,
            QualityRating: 4,
            RelativeCost: 1.3,
            MemoryBytes: 6500 * MiB),
        new(
            StringTable.StringEntry172(),
            Level.Option4,
            StringTable.StringEntry173(),
            Translator.Passthrough(StringTable.StringEntry72()), Translator.Passthrough(StringTable.StringEntry174()),
            StringTable.StringEntry175(),
            SizeBytes: 9001752960,
            StringTable.StringEntry176(),
            StringTable.StringEntry97(),
            StringTable.StringEntry98(),
            StringTable.StringEntry156(),
            StringTable.StringEntry177(),
            StringTable.StringEntry158(),
            Multilingual: true,
            QualityRating: 5,
            RelativeCost: 2.3,
            MemoryBytes: 11000 * MiB),
    ];

    public static IReadOnlyList<ModelInfo> LanguageModels => languageModels;

    /// <summary>
    /// Fills in the fields that every image part shares: kind Level.Option3, an empty English tier,
    /// license entries 97 and 98, Multilingual true, QualityRating 3 and RelativeCost 1.0. It also
    /// converts mebibytes to bytes. For example, memoryMiB 700 gives 700 * 1,048,576 = 734,003,200
    /// bytes. The multiplication happens in long because MiB is long.
    /// </summary>
    private static ModelInfo CreateImagePart(string id, string name, string summary, string fileName, long sizeBytes, string sha256, string copyright, string upstreamUrl, string sourceRepositoryUrl, long memoryMiB)
    {
        return new ModelInfo(id, Level.Option3, name, string.Empty, summary, fileName, sizeBytes, sha256,
            StringTable.StringEntry97(), StringTable.StringEntry98(), copyright, upstreamUrl, sourceRepositoryUrl,
            Multilingual: true, QualityRating: 3, RelativeCost: 1.0, MemoryBytes: memoryMiB * MiB);
    }

    private static readonly IReadOnlyList<ModelInfo> imageParts =
    [
        CreateImagePart(StringTable.StringEntry178(), StringTable.StringEntry179(), StringTable.StringEntry180(), StringTable.StringEntry181(),
            5263239104, StringTable.StringEntry182(), StringTable.StringEntry183(), StringTable.StringEntry184(), StringTable.StringEntry185(), 5400),
        CreateImagePart(StringTable.StringEntry186(), StringTable.StringEntry187(), StringTable.StringEntry188(), StringTable.StringEntry189(),
            7224707136, StringTable.StringEntry190(), StringTable.StringEntry183(), StringTable.StringEntry191(), StringTable.StringEntry185(), 7300),
        CreateImagePart(StringTable.StringEntry192(), StringTable.StringEntry193(), StringTable.StringEntry194(), StringTable.StringEntry195(),
            335304388, StringTable.StringEntry196(), StringTable.StringEntry197(), StringTable.StringEntry198(), StringTable.StringEntry199(), 700),
        CreateImagePart(StringTable.StringEntry200(), StringTable.StringEntry201(), StringTable.StringEntry202(), StringTable.StringEntry203(),
            4300629440, StringTable.StringEntry204(), StringTable.StringEntry197(), StringTable.StringEntry205(), StringTable.StringEntry206(), 4500),
        CreateImagePart(StringTable.StringEntry207(), StringTable.StringEntry208(), StringTable.StringEntry209(), StringTable.StringEntry210(),
            336211292, StringTable.StringEntry211(), StringTable.StringEntry197(), StringTable.StringEntry212(), StringTable.StringEntry206(), 700),
        CreateImagePart(StringTable.StringEntry213(), StringTable.StringEntry214(), StringTable.StringEntry215(), StringTable.StringEntry216(),
            13065746976, StringTable.StringEntry217(), StringTable.StringEntry156(), StringTable.StringEntry218(), StringTable.StringEntry219(), 13200),
        CreateImagePart(StringTable.StringEntry220(), StringTable.StringEntry221(), StringTable.StringEntry222(), StringTable.StringEntry223(),
            12842830432, StringTable.StringEntry224(), StringTable.StringEntry156(), StringTable.StringEntry225(), StringTable.StringEntry219(), 13000),
        CreateImagePart(StringTable.StringEntry226(), StringTable.StringEntry227(), StringTable.StringEntry228(), StringTable.StringEntry229(),
            4683072384, StringTable.StringEntry230(), StringTable.StringEntry156(), StringTable.StringEntry231(), StringTable.StringEntry232(), 5000),
        CreateImagePart(StringTable.StringEntry233(), StringTable.StringEntry234(), StringTable.StringEntry235(), StringTable.StringEntry236(),
            1354163040, StringTable.StringEntry237(), StringTable.StringEntry156(), StringTable.StringEntry238(), StringTable.StringEntry232(), 1500),
        CreateImagePart(StringTable.StringEntry239(), StringTable.StringEntry240(), StringTable.StringEntry241(), StringTable.StringEntry242(),
            253806246, StringTable.StringEntry243(), StringTable.StringEntry156(), StringTable.StringEntry244(), StringTable.StringEntry219(), 600)
    ];

    /// <summary>
    /// Shares the one list built at type initialization; nothing here rebuilds or extends it.
    /// </summary>
    public static IReadOnlyList<ModelInfo> ImageParts => imageParts;

    /// <summary>
    /// Copies the group members into one list in a fixed order: detector first, then speech,
    /// translation, language and image parts. That is 1 + 4 + 2 + 4 + 10 = 21 entries. The copy
    /// happens once at initialization, so the fields it reads must already be set, which is why
    /// this declaration comes last.
    /// </summary>
    private static readonly IReadOnlyList<ModelInfo> all =
    [
        SpeechDetector,
        .. SpeechModels,
        .. TranslationModels,
        .. LanguageModels,
        .. ImageParts
    ];

    /// <summary>
    /// The only list FindById searches, so an entry left out of all cannot be found by id.
    /// </summary>
    public static IReadOnlyList<ModelInfo> All => all;

    /// <summary>
    /// Returns null for null, empty or whitespace-only input without scanning the list. Any other
    /// input is compared to each Id by ordinal comparison that ignores case, so "ABC" matches an
    /// entry whose Id is "abc". If two entries share an id under that comparison, the first one in
    /// All order wins. An input with no match also returns null.
    /// </summary>
    public static ModelInfo? FindById(string? id)
    {
        return string.IsNullOrWhiteSpace(id)
            ? null
            : All.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
    }
}
