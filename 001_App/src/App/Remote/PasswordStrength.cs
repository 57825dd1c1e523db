/*
 * Rates a candidate password for a box, first by its length in text elements (8 to 64) and then by
 * its shape, and returns a fixed result with allowed and recommended flags, a label and a reason.
 * Evaluate checks the length bounds, counts character classes on the raw text, and asks
 * AnalyzeShape whether patterns take up enough of the password to matter. AnalyzeShape lowercases
 * and NFKC-normalizes the text and splits it into text elements. It then marks each element with
 * the first weakness that claims it: box name, common word, keyboard or alphabet run, then
 * repeats. Each marked run then counts as a single element, and if that shortened length still
 * passes IsLongEnough, the patterns are ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Meetings;
using App.Strings;

namespace App.Remote;

/// <summary>
/// Instances come only from the private constructor, through Evaluate, EvaluateRecommended or the
/// shared Empty value, so each result is fixed once built.
/// </summary>
public sealed class PasswordStrength {
    /// <summary>
    /// Length bounds are counted in text elements, not UTF-16 units, so a character built from
    /// several units counts once.
    /// </summary>
    public const int MinLength = 8;
    public const int MaxLength = 64;
    public const int DisplayLimit = 1024;
    /// <summary>
    /// StrongLength passes IsLongEnough on its own; MediumLength passes only with at least
    /// MinClasses of the four classes counted by DistinctCharacterClasses.
    /// </summary>
    public const int StrongLength = 12;
    public const int MediumLength = 10;
    public const int MinClasses = 3;

    /// <summary>
    /// These codes index the counts array in AnalyzeShape, where 0 means clean. Their order is also
    /// priority: box names are marked first and Mark never overwrites a marked element, so the
    /// lower code wins where patterns overlap.
    /// </summary>
    const int BoxNameWeakness = 1;
    const int CommonWordWeakness = 2;
    const int KeyboardWeakness = 3;
    const int RepeatedCharacterWeakness = 4;
    const int RepeatedFragmentWeakness = 5;

    public static string RecommendedLabel => Translator.TranslateWithDefault(StringTable.StringEntry851(), StringTable.StringEntry852());
    public static string NotRecommendedLabel => Translator.Translate(StringTable.StringEntry853());
    public static string TooShortLabel => Translator.Translate(StringTable.StringEntry854());
    public static string TooLongLabel => Translator.Translate(StringTable.StringEntry855());

    /// <summary>
    /// Shared result for null or empty input: not allowed, not recommended, with an empty label,
    /// reason and note.
    /// </summary>
    static readonly PasswordStrength Empty = new(0, false, false, string.Empty, string.Empty, string.Empty);

    /// <summary>
    /// Each row is normalized like the password and stored twice, forward and reversed, so a run
    /// along a row in either direction matches.
    /// </summary>
    static readonly string[] KeyboardRows = AlsoReversed(
        StringTable.StringEntry876(),
        StringTable.StringEntry877(),
        StringTable.StringEntry878(),
        StringTable.StringEntry879(),
        StringTable.StringEntry880(),
        StringTable.StringEntry881(),
        StringTable.StringEntry882(),
        StringTable.StringEntry883(),
        StringTable.StringEntry884(),
        StringTable.StringEntry885(),
        StringTable.StringEntry886(),
        StringTable.StringEntry887(),
        StringTable.StringEntry888(),
        StringTable.StringEntry889(),
        StringTable.StringEntry890(),
        StringTable.StringEntry891(),
        StringTable.StringEntry892(),
        StringTable.StringEntry893()
    );

    /// <summary>
    /// Each word is normalized, split into text elements and passed through CommonSubstitution, so
    /// it is compared against the substituted form of the password.
    /// </summary>
    static readonly string[][] CommonWords = Tokenized(
        StringTable.StringEntry851(),
        StringTable.StringEntry894(), StringTable.StringEntry895(), StringTable.StringEntry896(), StringTable.StringEntry897(),
        StringTable.StringEntry898(), StringTable.StringEntry899(), StringTable.StringEntry900(), StringTable.StringEntry901(),
        StringTable.StringEntry902(), StringTable.StringEntry903(), StringTable.StringEntry904(), StringTable.StringEntry905(),
        StringTable.StringEntry906(), StringTable.StringEntry907(), StringTable.StringEntry908(), StringTable.StringEntry909(),
        StringTable.StringEntry910(), StringTable.StringEntry911(), StringTable.StringEntry912(), StringTable.StringEntry913(),
        StringTable.StringEntry914(), StringTable.StringEntry915(), StringTable.StringEntry916(), StringTable.StringEntry917(),
        StringTable.StringEntry918(), StringTable.StringEntry919(), StringTable.StringEntry920(), StringTable.StringEntry921(),
        StringTable.StringEntry922(), StringTable.StringEntry923(), StringTable.StringEntry924(), StringTable.StringEntry925(),
        StringTable.StringEntry926(), StringTable.StringEntry927(), StringTable.StringEntry928(), StringTable.StringEntry929(),
        StringTable.StringEntry930(), StringTable.StringEntry931(), StringTable.StringEntry932(), StringTable.StringEntry933(),
        StringTable.StringEntry934(), StringTable.StringEntry935(), StringTable.StringEntry936(), StringTable.StringEntry937(),
        StringTable.StringEntry938(), StringTable.StringEntry939(), StringTable.StringEntry940(), StringTable.StringEntry941(),
        StringTable.StringEntry942(), StringTable.StringEntry943(), StringTable.StringEntry944(), StringTable.StringEntry945(),
        StringTable.StringEntry946(), StringTable.StringEntry947(), StringTable.StringEntry948(), StringTable.StringEntry949(),
        StringTable.StringEntry950(), StringTable.StringEntry951(), StringTable.StringEntry952(), StringTable.StringEntry953(),
        StringTable.StringEntry954(), StringTable.StringEntry955(), StringTable.StringEntry956(), StringTable.StringEntry957(),
        StringTable.StringEntry958(), StringTable.StringEntry959(), StringTable.StringEntry960(), StringTable.StringEntry961(),
        StringTable.StringEntry962(), StringTable.StringEntry963(), StringTable.StringEntry964(), StringTable.StringEntry965(),
        StringTable.StringEntry966(), StringTable.StringEntry967(), StringTable.StringEntry968(), StringTable.StringEntry969(),
        StringTable.StringEntry970(), StringTable.StringEntry971(), StringTable.StringEntry972(), StringTable.StringEntry973(),
        StringTable.StringEntry974(), StringTable.StringEntry975(), StringTable.StringEntry976(), StringTable.StringEntry977(),
        StringTable.StringEntry978(), StringTable.StringEntry979(), StringTable.StringEntry980(), StringTable.StringEntry981(),
        StringTable.StringEntry982(), StringTable.StringEntry983(), StringTable.StringEntry984(), StringTable.StringEntry985(),
        StringTable.StringEntry986(), StringTable.StringEntry987(), StringTable.StringEntry988(), StringTable.StringEntry989(),
        StringTable.StringEntry990(), StringTable.StringEntry991(), StringTable.StringEntry992(), StringTable.StringEntry993(),
        StringTable.StringEntry994(), StringTable.StringEntry995(), StringTable.StringEntry996(), StringTable.StringEntry997(),
        StringTable.StringEntry998(), StringTable.StringEntry999(), StringTable.StringEntry1000(), StringTable.StringEntry1001(),
        StringTable.StringEntry1002(), StringTable.StringEntry1003(), StringTable.StringEntry1004(), StringTable.StringEntry1005(),
        StringTable.StringEntry1006()
    );

    readonly int length;
    readonly bool allowed;
    readonly bool recommended;
    readonly string label;
    readonly string reason;
    readonly string limitNote;

    PasswordStrength(
        int length,
        bool allowed,
        bool recommended,
        string label,
        string reason,
        string limitNote
    ) {
        this.length = length;
        this.allowed = allowed;
        this.recommended = recommended;
        this.label = label;
        this.reason = reason;
        this.limitNote = limitNote;
    }

    public int Length => length;

    /// <summary>
    /// Only the Empty result has length 0, since every other path has counted at least one text
    /// element.
    /// </summary>
    public bool IsEmpty => Length == 0;

    public bool IsAllowed => allowed;

    public bool IsRecommended => recommended;

    public string Label => label;

    public string Reason => reason;

    public string LimitNote => limitNote;

    /// <summary>
    /// Evaluate and EvaluateRecommended differ only in which prefix PolicyFailureReason puts in
    /// front of the reason text.
    /// </summary>
    public static PasswordStrength Evaluate(string? password, string? boxName) => Evaluate(password, boxName, forRecommendation: false);

    public static PasswordStrength EvaluateRecommended(string? password, string? boxName) => Evaluate(password, boxName, forRecommendation: true);

    /// <summary>
    /// Returns null when the text-element count lies within MinLength to MaxLength inclusive, and
    /// otherwise the matching message; null input counts as length 0 and gets the too-short
    /// message.
    /// </summary>
    public static string? GetLengthAdvice(string? password) {
        var length = CountTextElements(password);
        if (length < MinLength) {
            return Translator.Format(StringTable.StringEntry856(), [MinLength]);
        }

        return length > MaxLength ? LengthLimitError(length) : null;
    }

    /// <summary>
    /// StringInfo counts grapheme clusters, so a base letter with combining marks counts once.
    /// </summary>
    public static int CountTextElements(string? password) => string.IsNullOrEmpty(password) ? 0 : new StringInfo(password).LengthInTextElements;

    static string LengthLimitError(int actual) => Translator.Format(StringTable.StringEntry857(), [MaxLength, actual]);

    /// <summary>
    /// The order of checks matters: empty, then too long, then too short. A 70-element password
    /// therefore reports too long and never reaches shape analysis. Allowed results have 8 to 64
    /// elements, and only those with no counted weakness that also pass IsLongEnough are
    /// recommended.
    /// </summary>
    static PasswordStrength Evaluate(string? password, string? boxName, bool forRecommendation) {
        var text = password ?? string.Empty;
        var length = CountTextElements(text);
        if (length == 0) {
            return Empty;
        }

        if (length > MaxLength) {
            return new PasswordStrength(length, false, false, TooLongLabel, LengthLimitError(length), string.Empty);
        }

        if (length < MinLength) {
            return new PasswordStrength(length, false, false, TooShortLabel, Translator.Format(StringTable.StringEntry858(), [MinLength]), string.Empty);
        }

        // The note is set only at exactly MaxLength, where the password is still allowed.
        var limitNote = length == MaxLength ? Translator.Format(StringTable.StringEntry859(), [MaxLength]) : string.Empty;
        // Classes come from the original text, before AnalyzeShape lowercases it, so upper case
        // still counts here.
        var classes = DistinctCharacterClasses(text);
        var longEnough = IsLongEnough(length, classes);
        var weakness = AnalyzeShape(text, boxName, classes);
        if (weakness is null && longEnough) {
            return new PasswordStrength(length, true, true, RecommendedLabel, string.Empty, limitNote);
        }

        // With no weakness, kind 0 and dominant false send a short password to
        // PolicyFailureReason. A dominant weakness, or any weakness in a password that passes
        // IsLongEnough, gets PenalizedReason. Example: 10 elements, 2 classes and a 4-element
        // keyboard run (not dominant, since 8 < 10) give the policy reason, because length was the
        // failing rule.
        var (kind, dominant) = weakness ?? (0, false);
        var reason = !dominant && !longEnough
            ? PolicyFailureReason(length, classes, forRecommendation)
            : PenalizedReason(kind, dominant, length, classes, forRecommendation);
        return new PasswordStrength(length, true, false, NotRecommendedLabel, reason, limitNote);
    }

    /// <summary>
    /// When reached from Evaluate the length is below StrongLength, so the second message is used
    /// only for 10 or 11 elements with fewer than MinClasses classes. That is the one case where
    /// more classes alone would satisfy IsLongEnough; below 10, or with enough classes already,
    /// only more length helps.
    /// </summary>
    static string PolicyFailureReason(int length, int distinctClasses, bool forRecommendation) {
        var prefix = forRecommendation ? Translator.Translate(StringTable.StringEntry868()) : Translator.Translate(StringTable.StringEntry867());
        if (length < MediumLength || distinctClasses >= MinClasses) {
            return prefix + StringTable.StringEntry37() + Translator.Translate(StringTable.StringEntry869());
        }

        return prefix + StringTable.StringEntry37() + Translator.Translate(StringTable.StringEntry870());
    }

    /// <summary>
    /// Returns null when no element is marked, or when the password passes IsLongEnough with each
    /// marked run counted as a single element. Otherwise it returns the weakness code covering the
    /// most elements and whether that code covers at least half of them.
    /// </summary>
    static (int Weakness, bool Dominant)? AnalyzeShape(
        string text,
        string? boxName,
        int distinctClasses
    ) {
        // Box names are tried both as typed and with CommonSubstitution on both sides; common
        // words are tried only in substituted form.
        var tokens = Characters(Normalize(text));
        var leetTokens = tokens.Select(CommonSubstitution).ToArray();
        var length = tokens.Length;
        if (length == 0) {
            return null;
        }

        // One slot per element: 0 means clean, anything else is the code of the first pattern that
        // claimed it.
        var penalties = new int[length];
        foreach (var row in CommonInputs(boxName)) {
            MarkOccurrences(tokens, row, BoxNameWeakness, penalties);
            MarkOccurrences(leetTokens, row.Select(CommonSubstitution).ToArray(), BoxNameWeakness, penalties);
        }

        foreach (var row in CommonWords) {
            MarkOccurrences(leetTokens, row, CommonWordWeakness, penalties);
        }

        MarkKeyboardSequences(tokens, penalties);
        MarkSequences(tokens, penalties);

        // A run of adjacent marked elements counts as one start even if its elements carry
        // different codes. Example: in 13 elements, a common word on elements 0 to 7 leaves 5
        // clean plus 1 start, an effective length of 6, which fails IsLongEnough.
        var cleanTokens = 0;
        var penalizedStarts = 0;
        var counts = new int[6];
        for (var index = 0; index < length; index++) {
            if (penalties[index] == 0) {
                cleanTokens++;
                continue;
            }

            counts[penalties[index]]++;
            if (index == 0 || penalties[index - 1] == 0) {
                penalizedStarts++;
            }
        }

        if (penalizedStarts == 0 || IsLongEnough(cleanTokens + penalizedStarts, distinctClasses)) {
            return null;
        }

        // counts[0] stays 0 because clean elements are skipped, so any counted code beats it, and
        // the strict comparison gives ties to the lower code. Dominance uses the normalized
        // element count: 8 common-word elements out of 13 gives 16 >= 13, so the weakness is
        // dominant.
        var weakness = 0;
        for (var candidate = 1; candidate <= 5; candidate++) {
            if (counts[candidate] > counts[weakness]) {
                weakness = candidate;
            }
        }

        return (weakness, counts[weakness] * 2 >= length);
    }

    /// <summary>
    /// NFKC folds compatibility forms, such as full-width letters, into their plain forms before
    /// lowercasing with the invariant culture.
    /// </summary>
    static string Normalize(string text) => text.Normalize(NormalizationForm.FormKC).ToLowerInvariant();

    /// <summary>
    /// Splitting into text elements lets a combined character be matched as one token.
    /// </summary>
    static string[] Characters(string text) {
        var result = new List<string>(text.Length);
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext()) {
            result.Add(enumerator.GetTextElement());
        }

        return [.. result];
    }

    /// <summary>
    /// Maps the listed digits and symbols to string-table entries before comparison; any other
    /// element passes through unchanged.
    /// </summary>
    static string CommonSubstitution(string character) => character switch {
        "0" => StringTable.StringEntry871(),
        "1" or "!" => StringTable.StringEntry872(),
        "3" => StringTable.StringEntry873(),
        "4" or "@" => StringTable.StringEntry657(),
        "5" or "$" => StringTable.StringEntry874(),
        "7" => StringTable.StringEntry875(),
        _ => character,
    };

    /// <summary>
    /// Yields nothing for names under 3 UTF-16 characters after trimming and normalizing. Otherwise
    /// it yields the whole name, then the name with '-', '_', '.' and spaces removed if that
    /// differs and has at least 3 characters, then each part of at least 4 characters. Example:
    /// "my-box.name" yields "my-box.name", "myboxname" and "name"; "my" and "box" are too short.
    /// </summary>
    static IEnumerable<string[]> CommonInputs(string? box) {
        var raw = Normalize((box ?? string.Empty).Trim());
        if (raw.Length < 3) {
            yield break;
        }

        yield return Characters(raw);

        var stripped = string.Concat(raw.Split(['-', '_', '.', ' '], StringSplitOptions.RemoveEmptyEntries));
        if (stripped != raw && stripped.Length >= 3) {
            yield return Characters(stripped);
        }

        foreach (var part in raw.Split(['-', '_', '.', ' '], StringSplitOptions.RemoveEmptyEntries)) {
            if (part.Length < 4 || part == raw) {
                continue;
            }

            yield return Characters(part);
        }
    }

    /// <summary>
    /// Tries every start position, so overlapping matches are all marked; an empty candidate, or
    /// one longer than the password, is skipped.
    /// </summary>
    static void MarkOccurrences(string[] values, string[] candidate, int reason, int[] penalties) {
        if (candidate.Length == 0 || candidate.Length > values.Length) {
            return;
        }

        for (var start = 0; start + candidate.Length <= values.Length; start++) {
            var isMatch = true;
            for (var offset = 0; offset < candidate.Length && isMatch; offset++) {
                isMatch = values[start + offset] == candidate[offset];
            }

            if (isMatch) {
                Mark(penalties, start, candidate.Length, reason);
            }
        }
    }

    /// <summary>
    /// Leaves already marked elements unchanged, which keeps the earlier, higher-priority code.
    /// </summary>
    static void Mark(int[] penalties, int start, int length, int reason) {
        for (var index = start; index < start + length; index++) {
            if (penalties[index] == 0) {
                penalties[index] = reason;
            }
        }
    }

    /// <summary>
    /// Runs two passes for each start position, and either needs at least 4 elements to mark. The
    /// first finds single ASCII lowercase letters or digits stepping by +1 or -1, such as "abcd" or
    /// "9876"; since input is already lowercased, upper-case runs match too. The second matches
    /// against each stored row.
    /// </summary>
    static void MarkKeyboardSequences(string[] tokens, int[] penalties) {
        var count = tokens.Length;
        for (var start = 0; start + 4 <= count; start++) {
            foreach (var step in (ReadOnlySpan<int>)[1, -1]) {
                var end = start + 1;
                while (end < count && IsStep(tokens[end - 1], tokens[end], step)) {
                    end++;
                }

                if (end - start >= 4) {
                    Mark(penalties, start, end - start, KeyboardWeakness);
                }
            }

            // Row matching compares single UTF-16 characters, so a multi-character element cannot
            // start or continue a row match.
            if (tokens[start].Length != 1) {
                continue;
            }

            foreach (var row in KeyboardRows) {
                var index = row.IndexOf(tokens[start][0]);
                // Every occurrence of the start character in the row is tried, not only the first.
                while (index >= 0) {
                    var length = 1;
                    while (start + length < count && index + length < row.Length) {
                        var token = tokens[start + length];
                        if (token is not { Length: 1 } || token[0] != row[index + length]) {
                            break;
                        }

                        length++;
                    }

                    if (length >= 4) {
                        Mark(penalties, start, length, KeyboardWeakness);
                    }

                    index = row.IndexOf(tokens[start][0], index + 1);
                }
            }
        }
    }

    static bool IsStep(string left, string right, int step) => left.Length == 1
        && right.Length == 1
        && (char.IsAsciiLetterLower(left[0]) && char.IsAsciiLetterLower(right[0])
            || char.IsAsciiDigit(left[0]) && char.IsAsciiDigit(right[0]))
        && right[0] - left[0] == step;

    /// <summary>
    /// Finds periodic repeats for periods 1 to 4, which need max(3, 2 × period) elements: 3 for
    /// "aaa", 4 for "abab", 6 for period 3 and 8 for period 4. A found run is marked and scanning
    /// resumes after it; otherwise the start moves on by one. Period 1 gives
    /// RepeatedCharacterWeakness, and longer periods give RepeatedFragmentWeakness.
    /// </summary>
    static void MarkSequences(string[] tokens, int[] penalties) {
        var count = tokens.Length;
        for (var step = 1; step <= 4; step++) {
            var minimum = Math.Max(3, step * 2);
            var start = 0;
            while (start + minimum <= count) {
                var end = start + step;
                while (end < count && tokens[end] == tokens[end - step]) {
                    end++;
                }

                if (end - start >= minimum) {
                    Mark(penalties, start, end - start, step == 1 ? RepeatedCharacterWeakness : RepeatedFragmentWeakness);
                    start = end;
                } else {
                    start++;
                }
            }
        }
    }

    /// <summary>
    /// Reverses by UTF-16 character, which matches how row matching compares single characters.
    /// </summary>
    static string[] AlsoReversed(params string[] values) => [.. values.Select(Normalize).SelectMany(value => (IEnumerable<string>)[value, new string(value.Reverse().ToArray())])];

    static string[][] Tokenized(params string[] words) => [.. words.Select(word => Characters(Normalize(word)).Select(CommonSubstitution).ToArray())];

    /// <summary>
    /// Counts how many of four classes appear, from 0 to 4, by walking Unicode scalar values so
    /// that a surrogate pair counts once. Anything that is not lower case, upper case or a digit
    /// counts as other, including spaces and letters without case.
    /// </summary>
    static int DistinctCharacterClasses(string text) {
        var lower = false;
        var upper = false;
        var digit = false;
        var other = false;
        foreach (var value in text.EnumerateRunes()) {
            if (Rune.IsLower(value)) {
                lower = true;
            } else if (Rune.IsUpper(value)) {
                upper = true;
            } else if (Rune.IsDigit(value)) {
                digit = true;
            } else {
                other = true;
            }
        }

        return (lower ? 1 : 0) + (upper ? 1 : 0) + (digit ? 1 : 0) + (other ? 1 : 0);
    }

    /// <summary>
    /// Example: 11 elements with 3 classes pass, 11 with 2 classes fail, and 12 pass with any
    /// classes.
    /// </summary>
    static bool IsLongEnough(int length, int distinctClasses) => length >= StrongLength || length >= MediumLength && distinctClasses >= MinClasses;

    /// <summary>
    /// Box-name and keyboard weaknesses have separate dominant and non-dominant messages; the
    /// others use one message each, and any other code falls back to the policy message.
    /// </summary>
    static string PenalizedReason(int weakness, bool dominant, int length, int distinctClasses, bool forRecommendation) => weakness switch {
        BoxNameWeakness => dominant ? Translator.Translate(StringTable.StringEntry861()) : Translator.Translate(StringTable.StringEntry860()),
        CommonWordWeakness => Translator.Translate(StringTable.StringEntry862()),
        KeyboardWeakness => dominant ? Translator.Translate(StringTable.StringEntry864()) : Translator.Translate(StringTable.StringEntry863()),
        RepeatedCharacterWeakness => Translator.Translate(StringTable.StringEntry865()),
        RepeatedFragmentWeakness => Translator.Translate(StringTable.StringEntry866()),
        _ => PolicyFailureReason(length, distinctClasses, forRecommendation),
    };
}
