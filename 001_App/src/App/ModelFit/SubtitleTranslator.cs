/*
 * Prepares subtitle text for translation prompts and checks the replies. SplitIntoBatches groups
 * normalized subtitle texts into contiguous segments under line and character budgets, preferring
 * to end a segment after a sentence. FormatBatchPrompt joins a segment's lines with " ||| ", and
 * BuildBackgroundPrompt frames a single text, optionally with background such as
 * BuildContextHeader produces. For replies, TryParseLines splits a batch answer back on "|||" and
 * requires the expected line count, while ExtractTranslation cleans a single answer.
 * IsAcceptableTranslation then rejects output that is unchanged, badly sized, in the wrong script
 * or looping. The only shared state is static readonly patterns and tables.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using App.Strings;
using SubtitleRecord = App.Meetings.TranscriptSegment;

namespace App.ModelFit;

public static class SubtitleTranslator
{
    /// <summary>
    /// Its full length (5) is counted between lines in the batch character budget; replies are
    /// split on the trimmed SourceDelimiter, and the spaces left around each part are collapsed
    /// afterwards.
    /// </summary>
    public const string SeparatorWithSpaces = " ||| ";

    private const string ContextualTranslateTemplate = "Translate the following text into {0}. Note that you should only output the translated result without any additional explanation:\n\n{1}";
    private const string ContextualRetryTemplate = "Please accurately translate the following text into {0}. You must retain the exact same number of delimiters in the translation. Strictly do not omit, escape, or translate these symbols, and pay close attention to their placement.\n\n{1}";
    /// <summary>
    /// Placeholder order differs from position: {0} is the language name, {1} the source text and
    /// {2} the background.
    /// </summary>
    private const string BackgroundContextualTranslateTemplate =
        "[Background Information]\n" +
        "{2}\n\n" +
        "Please translate the following text into {0}, taking the provided background information into consideration.\n\n" +
        "[Source Text]\n" +
        "{1}";

    /// <summary>
    /// Splits batch replies; its presence in a single translation also marks the reply as
    /// unacceptable.
    /// </summary>
    private const string SourceDelimiter = "|||";
    private const string SentenceTerminatorChars = ".!?…。！？؟।";
    /// <summary>
    /// EndsSentence skips these backwards before testing the terminator, so text ending in ?" still
    /// counts as a sentence end.
    /// </summary>
    private const string ClosingQuotePunctuation = "\"'”’»)]」』）】";

    private static readonly Regex PromptCleanupRegex = new(
        StringTable.StringEntry837(),
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Singleline lets a match span line breaks; every match is deleted before the marker handling
    /// in RemoveSegmentEnvelopeTags.
    /// </summary>
    private static readonly Regex EnvelopeTagRegex = new(
        StringTable.StringEntry838(),
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// ExtractTranslation keeps only the text before the first match of this pattern.
    /// </summary>
    private static readonly Regex TruncationRegex = new(
        StringTable.StringEntry839(),
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex LeadInRegex = new(
        StringTable.StringEntry840(),
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex LabelPrefixRegex = new(
        StringTable.StringEntry841(),
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Checked in order and the first usable pair wins; mixed pairs cover typographic conventions
    /// whose opening and closing marks differ.
    /// </summary>
    private static readonly (char Open, char Close)[] EnclosingQuotePairs =
    {
        ('"', '"'),
        ('“', '”'),
        ('„', '“'),
        ('„', '”'),
        ('«', '»'),
        ('»', '«'),
        ('\'', '\''),
        ('‘', '’'),
        ('‚', '‘'),
    };

    /// <summary>
    /// Returned segments are contiguous, in record order, non-empty and together cover every
    /// record; an empty input gives an empty list.
    /// </summary>
    public static IReadOnlyList<TranslationSegment> SplitIntoBatches(
        IReadOnlyList<SubtitleRecord> records,
        int maxLines = 24,
        int maxChars = 1600)
    {
        ArgumentNullException.ThrowIfNull(records);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLines, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxChars, 1);

        // Null records become empty lines, so each text index still matches its record index.
        var texts = records.Select(r => NormalizePromptText(r?.Text)).ToArray();
        var segments = new List<TranslationSegment>();

        for (var segmentStart = 0; segmentStart < texts.Length;)
        {
            var end = segmentStart;
            var chars = 0;

            // The first line of a segment is always taken even if it alone exceeds maxChars, so
            // each pass advances.
            while (end < texts.Length && end - segmentStart < maxLines)
            {
                // Separators count only between lines: lines of 10, 20 and 30 chars cost 10 + 25 +
                // 35 = 70, the joined length.
                var separatorChars = end > segmentStart ? SeparatorWithSpaces.Length : 0;
                var nextChars = texts[end].Length + separatorChars;
                if (end > segmentStart && chars + nextChars > maxChars)
                {
                    break;
                }

                chars += nextChars;
                end++;
            }

            // The segment hit the line/char budget mid-way: try to stop right after a
            // sentence-ending subtitle so meaning is less often split across the boundary.
            if (end < texts.Length)
            {
                var lineCount = end - segmentStart;
                // The segment may shrink to half its filled lines, rounded up: 24 lines give a
                // minimum of 12, and 7 give 4. If no candidate ends a sentence, end stays where
                // the budget stopped.
                var minimumLines = Math.Max(1, (lineCount + 1) / 2);
                // Candidates stop above segmentStart, so a segment cut back this way keeps at
                // least two lines.
                for (var candidate = end - 1; candidate > segmentStart; candidate--)
                {
                    if (candidate - segmentStart + 1 < minimumLines)
                    {
                        break;
                    }
                    if (!EndsSentence(texts[candidate]))
                    {
                        continue;
                    }
                    end = candidate + 1;
                    break;
                }
            }

            segments.Add(new TranslationSegment(
                segmentStart,
                texts[segmentStart..end]));
            segmentStart = end;
        }

        return segments;
    }

    /// <summary>
    /// Lines are normalized again and joined with the separator; TryParseLines can split the reply
    /// on the same delimiter when given the segment's line count.
    /// </summary>
    public static string FormatBatchPrompt(TranslationSegment segment, Language targetLanguage)
    {
        ArgumentNullException.ThrowIfNull(segment);
        ArgumentNullException.ThrowIfNull(targetLanguage);

        var text = string.Join(
            SeparatorWithSpaces,
            segment.Lines.Select(line => NormalizePromptText(line)));

        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            ContextualTranslateTemplate,
            targetLanguage.EnglishName,
            text);
    }

    /// <summary>
    /// A null text becomes empty; when the normalized background is empty, the prompt falls back to
    /// the retry template, which has no background slot.
    /// </summary>
    public static string BuildBackgroundPrompt(string text, Language targetLanguage, string background)
    {
        ArgumentNullException.ThrowIfNull(targetLanguage);

        var normalizedText = NormalizePromptText(text);
        var normalizedBackground = NormalizeBackgroundForPrompt(background);

        return normalizedBackground.Length > 0
            ? string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                BackgroundContextualTranslateTemplate,
                targetLanguage.EnglishName,
                normalizedText,
                normalizedBackground)
            : string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                ContextualRetryTemplate,
                targetLanguage.EnglishName,
                normalizedText);
    }

    /// <summary>
    /// Combines the video title and the preceding source subtitles into background text.
    /// Returns empty when there is nothing to add.
    /// </summary>
    public static string BuildContextHeader(string? videoTitle,
        IEnumerable<string> precedingSourceTexts)
    {
        var builder = new StringBuilder();

        // A whitespace-only title is left out rather than written as an empty "Video:" line.
        var title = string.IsNullOrWhiteSpace(videoTitle)
            ? string.Empty
            : TextMetrics.CollapseWhitespace(videoTitle);
        if (title.Length > 0)
        {
            builder.Append("Video: ").Append(title);
        }

        // A null sequence counts as empty, and lines that normalize to nothing are dropped. A
        // title and two lines give "Video: T", the subtitle heading, then one line each.
        var lines = (precedingSourceTexts ?? Array.Empty<string>())
            .Select(line => NormalizePromptText(line))
            .Where(line => line.Length > 0)
            .ToArray();
        if (lines.Length > 0)
        {
            // The newline is added only after a title, so the header never starts with a blank
            // line.
            if (builder.Length > 0)
            {
                builder.Append('\n');
            }
            builder.Append("Subtitles just before this passage:");
            foreach (var line in lines)
            {
                builder.Append('\n').Append(line);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// On false, lines is empty. Full-width and box-drawing bars are mapped to '|' so those
    /// variants of the delimiter still split. Empty middle parts count as lines.
    /// </summary>
    public static bool TryParseLines(
        string? value,
        int expectedLineCount,
        out IReadOnlyList<string> lines)
    {
        lines = Array.Empty<string>();
        if (string.IsNullOrWhiteSpace(value) || expectedLineCount < 1)
        {
            return false;
        }

        var normalized = RemoveSegmentEnvelopeTags(NormalizeLineBreaks(value))
            .Trim()
            .Replace('｜', '|')
            .Replace('│', '|');
        normalized = RemoveLeadingPreamble(normalized).Trim();
        var parts = RemoveEnclosingQuotes(normalized)
            .Split(SourceDelimiter, StringSplitOptions.None)
            .ToList();

        // A stray delimiter at either end yields one empty extra part; drop it.
        if (parts.Count == expectedLineCount + 1)
        {
            if (string.IsNullOrWhiteSpace(parts[^1]))
            {
                parts.RemoveAt(parts.Count - 1);
            }
            else if (string.IsNullOrWhiteSpace(parts[0]))
            {
                parts.RemoveAt(0);
            }
        }

        if (parts.Count != expectedLineCount)
        {
            return false;
        }

        // Each part loses its own enclosing quotes, apart from those already removed around the
        // whole reply.
        lines = parts.Select(part => RemoveEnclosingQuotes(TextMetrics.CollapseWhitespace(part))).ToArray();
        return true;
    }

    /// <summary>
    /// Single-text counterpart to TryParseLines: the same envelope and preamble cleanup, then a cut
    /// at the truncation pattern and quote removal; blank input gives an empty string.
    /// </summary>
    public static string ExtractTranslation(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var normalized = RemoveSegmentEnvelopeTags(NormalizeLineBreaks(text)).Trim();
        normalized = RemoveLeadingPreamble(normalized).Trim();
        var match = TruncationRegex.Match(normalized);
        if (match.Success)
        {
            normalized = normalized[..match.Index];
        }

        return RemoveEnclosingQuotes(normalized.Trim()).Trim();
    }

    /// <summary>
    /// Checks run in order: leftover delimiter or closing marker, unchanged text, length, script,
    /// then repetition.
    /// </summary>
    public static bool IsAcceptableTranslation(string? sourceText, string? translatedText, Language targetLanguage)
    {
        ArgumentNullException.ThrowIfNull(targetLanguage);

        if (string.IsNullOrWhiteSpace(translatedText))
        {
            return false;
        }

        sourceText ??= string.Empty;

        if (translatedText.Contains(SourceDelimiter, StringComparison.Ordinal)
            || translatedText.Contains(StringTable.StringEntry835(), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var sourceKey = TextMetrics.ToWordKey(sourceText);
        var translatedKey = TextMetrics.ToWordKey(translatedText);
        // An unchanged reply is accepted at once when every source word is capitalized, such as a
        // name, skipping later checks. Unchanged text of more than three word units is rejected.
        // Shorter unchanged text goes on to the remaining checks.
        if (sourceKey.Length > 0 && string.Equals(sourceKey, translatedKey, StringComparison.Ordinal))
        {
            if (IsCapitalizedPhrase(sourceText))
            {
                return true;
            }
            if (CountWordUnits(sourceText) > 3)
            {
                return false;
            }
        }

        if (!HasPlausibleLength(sourceText, translatedText))
        {
            return false;
        }

        if (!MatchesTargetScript(translatedText, targetLanguage))
        {
            return false;
        }

        // A repetition loop is allowed only when the source itself repeats.
        return !HasRepetitionLoop(translatedText) || HasRepetitionLoop(sourceText);
    }

    private static string NormalizePromptText(string? text)
    {
        return string.IsNullOrWhiteSpace(text)
            ? string.Empty
            : PromptCleanupRegex.Replace(TextMetrics.CollapseWhitespace(text), StringTable.StringEntry245());
    }

    private static string NormalizeBackgroundForPrompt(string? background)
    {
        if (string.IsNullOrWhiteSpace(background))
        {
            return string.Empty;
        }

        // Each line is trimmed and blank lines are dropped, but line breaks are kept, unlike in
        // NormalizePromptText.
        var lines = NormalizeLineBreaks(background)
            .Split('\n')
            .Select(static line => line.Trim())
            .Where(static line => line.Length > 0);
        return string.Join('\n', lines);
    }

    private static string NormalizeLineBreaks(string? text)
    {
        // CRLF is replaced first so it becomes one newline rather than two; a lone CR is then
        // converted. Null yields an empty string.
        return text?
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n') ?? string.Empty;
    }

    private static bool EndsSentence(string text)
    {
        var trimmed = text.TrimEnd();
        var index = trimmed.Length;
        while (index > 0 && ClosingQuotePunctuation.Contains(trimmed[index - 1], StringComparison.Ordinal))
        {
            index--;
        }

        // Text made only of closing punctuation reaches index 0 and does not end a sentence.
        return index > 0 && SentenceTerminatorChars.Contains(trimmed[index - 1], StringComparison.Ordinal);
    }

    /// <summary>
    /// After tag removal, only text after the last opening marker is kept, then it is cut at the
    /// first closing marker that follows. Both marker searches ignore case.
    /// </summary>
    private static string RemoveSegmentEnvelopeTags(string text)
    {
        var withoutWrapperTags = EnvelopeTagRegex.Replace(text, string.Empty);
        var markerIndex = withoutWrapperTags.LastIndexOf(
            StringTable.StringEntry836(),
            StringComparison.OrdinalIgnoreCase);
        if (markerIndex >= 0)
        {
            withoutWrapperTags = withoutWrapperTags[(markerIndex + StringTable.StringEntry836().Length)..];
        }

        var closingMarkerIndex = withoutWrapperTags.IndexOf(
            StringTable.StringEntry835(),
            StringComparison.OrdinalIgnoreCase);
        if (closingMarkerIndex >= 0)
        {
            withoutWrapperTags = withoutWrapperTags[..closingMarkerIndex];
        }

        return withoutWrapperTags;
    }

    private static string RemoveLeadingPreamble(string text)
    {
        var labelMatch = LabelPrefixRegex.Match(text);
        if (labelMatch.Success)
        {
            text = text[labelMatch.Length..].TrimStart();
        }

        var leadInMatch = LeadInRegex.Match(text);
        // The lead-in is removed only if text remains after it, so a reply made entirely of a
        // lead-in is kept. The label removal above has no such guard.
        if (leadInMatch.Success && leadInMatch.Length < text.Length)
        {
            text = text[leadInMatch.Length..].TrimStart();
        }

        return text;
    }

    /// <summary>
    /// Removes up to two nested layers: «“Hi”» becomes “Hi” and then Hi. A pair is removed only if
    /// neither of its characters occurs inside, so a text that starts and ends with quoted phrases
    /// stays intact.
    /// </summary>
    private static string RemoveEnclosingQuotes(string text)
    {
        var withoutEnvelope = text;
        for (var depth = 0; depth < 2 && withoutEnvelope.Length >= 2; depth++)
        {
            var removed = false;
            foreach (var pair in EnclosingQuotePairs)
            {
                var (open, close) = pair;
                if (withoutEnvelope[0] != open || withoutEnvelope[^1] != close)
                {
                    continue;
                }

                var candidate = withoutEnvelope[1..^1];
                if (candidate.Contains(open, StringComparison.Ordinal)
                    || candidate.Contains(close, StringComparison.Ordinal))
                {
                    continue;
                }

                withoutEnvelope = candidate.Trim();
                removed = true;
                break;
            }

            if (!removed)
            {
                break;
            }
        }

        return withoutEnvelope;
    }

    private static int CountWordUnits(string text)
    {
        var count = 0;
        foreach (var word in TextMetrics.StripTags(text).Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries))
        {
            var cjkChars = word.Count(TextMetrics.IsCjkPunctuationChar);
            // A word containing characters that IsCjkPunctuationChar accepts counts half of them,
            // rounded up, with a minimum of one, so 5 such chars give 3 units. Otherwise a word
            // counts 1 if it has a letter or digit, and pure punctuation counts 0.
            count += cjkChars > 0
                ? Math.Max(1, (cjkChars + 1) / 2)
                : word.Any(char.IsLetterOrDigit) ? 1 : 0;
        }

        return count;
    }

    /// <summary>
    /// Each word that has a letter or digit must begin, at its first such char, with a digit or an
    /// uppercase letter: "Route 66" passes and "New york" fails. Text with no such word returns
    /// false.
    /// </summary>
    private static bool IsCapitalizedPhrase(string text)
    {
        var foundWord = false;
        foreach (var word in TextMetrics.StripTags(text).Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries))
        {
            var first = word.FirstOrDefault(char.IsLetterOrDigit);
            if (first == '\0')
            {
                continue;
            }

            foundWord = true;
            if (!char.IsDigit(first) && !char.IsUpper(first))
            {
                return false;
            }
        }

        return foundWord;
    }

    private static bool HasPlausibleLength(string sourceText, string translatedText)
    {
        var sourceWidth = TextMetrics.ColumnWidth(sourceText, true);
        var translatedWidth = TextMetrics.ColumnWidth(translatedText, true);
        if (sourceWidth == 0)
        {
            return translatedWidth <= 12;
        }

        // Source width 40 allows 8 to 128; width 10 gives a lower bound of -1, so only the upper
        // bound of 38 applies.
        return translatedWidth <= 3d * sourceWidth + 8d
            && translatedWidth >= 0.3 * sourceWidth - 4d;
    }

    private static bool MatchesTargetScript(string translatedText, Language targetLanguage)
    {
        var counts = TextMetrics.CountCharClasses(translatedText);
        var expectedClasses = TextMetrics.GetCharClasses(targetLanguage);
        var matchingWeight = 0d;
        var totalWeight = 0d;

        foreach (var (charClass, count) in counts)
        {
            // Option4, Option5 and Option6 characters weigh double in the ratio, for example 3
            // Option4 chars weigh 6.
            var weight = charClass is Stage.Option4 or Stage.Option5 or Stage.Option6
                ? count * 2d
                : count;
            totalWeight += weight;
            if (expectedClasses.Contains(charClass))
            {
                matchingWeight += weight;
            }
        }

        // Fewer than four classified chars are too few to judge; returning here also keeps
        // totalWeight above zero for the division below.
        if (counts.Values.Sum() < 4)
        {
            return true;
        }

        var threshold = expectedClasses.Contains(Stage.Option1) ? 0.5 : 0.3;
        if (matchingWeight / totalWeight < threshold)
        {
            return false;
        }

        var option4Count = counts.GetValueOrDefault(Stage.Option4);
        var option5Count = counts.GetValueOrDefault(Stage.Option5);
        var code = targetLanguage.Code.ToLowerInvariant();
        if (code == StringTable.StringEntry510() && option5Count == 0 && option4Count >= 8)
        {
            return false;
        }

        var checksMixedClasses = code == StringTable.StringEntry454() || code == StringTable.StringEntry807();
        // One Option5 char in five is tolerated: 3 Option5 with 10 Option4 gives 15 > 13 and is
        // rejected.
        if (checksMixedClasses && option5Count >= 2 && option5Count * 5 > option4Count + option5Count)
        {
            return false;
        }

        return true;
    }

    private static bool HasRepetitionLoop(string text)
    {
        var stripped = TextMetrics.StripTags(text);
        var cjkChars = stripped.Count(TextMetrics.IsCjkPunctuationChar);
        var letters = stripped.Count(char.IsLetter);
        List<string> units;
        // Text counts as CJK-like when those characters are at least half the letter count; its
        // units are then single text elements that contain a letter or digit, otherwise word-key
        // tokens.
        if (cjkChars > 0 && cjkChars * 2 >= letters)
        {
            units = new List<string>();
            var elements = StringInfo.GetTextElementEnumerator(stripped);
            while (elements.MoveNext())
            {
                var element = elements.GetTextElement();
                if (element.Any(char.IsLetterOrDigit))
                {
                    units.Add(element);
                }
            }
        }
        else
        {
            units = TextMetrics.ToWordKey(stripped)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .ToList();
        }

        // Runs of 1 to 8 units are tried, each only if three copies could fit. "no no no no no"
        // repeats a 1-unit run 5 times and loops; "no no no no" has only 4 and does not.
        for (var size = 1; size <= 8 && size * 3 <= units.Count; size++)
        {
            var minimumRepeats = size switch
            {
                1 => 5,
                2 => 4,
                _ => 3,
            };

            for (var start = 0; start + size * minimumRepeats <= units.Count; start++)
            {
                var repeats = 1;
                // This counts consecutive copies of the run from start onward, and stops at the
                // first mismatch or at the end of the units.
                for (var next = start + size;
                     next + size <= units.Count && SequencesEqual(units, start, next, size);
                     next += size)
                {
                    repeats++;
                }

                if (repeats >= minimumRepeats)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Compares ordinally; callers keep both ranges inside the list.
    /// </summary>
    private static bool SequencesEqual(List<string> units, int first, int second, int length)
    {
        for (var offset = 0; offset < length; offset++)
        {
            if (!string.Equals(units[first + offset], units[second + offset], StringComparison.Ordinal))
            {
                return false;
            }
        }

        return true;
    }
}
