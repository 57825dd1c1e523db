/*
 * Converts transcript segments to SRT or WebVTT text and parses either format back into segments.
 * Both writers go through SortedByStart, SplitTextIntoLines and AppendTimeRange. They differ in
 * the header, in SRT's running cue number, in the millisecond separator and in WebVTT's HTML
 * escaping. Parse normalises line endings and decides from the first non-blank line whether a
 * WebVTT-style header is present. It then collects each cue's text up to a blank line or the next
 * cue, cleans each line through SanitizeLine, and drops a line repeated from the previous cue
 * before sorting the result by start. All shared state is static readonly regexes and thresholds,
 * so the methods need no call order.
 */
namespace App.ModelFit;

using App.Meetings;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Writes segments as SRT or WebVTT subtitles and parses subtitle scripts back into segments.
/// </summary>
public static class SubtitleConverter
{
    /// <summary>
    /// Each pattern is compiled once and shared by all calls; CultureInvariant keeps matching
    /// independent of the current culture.
    /// </summary>
    private static readonly Regex TimestampPattern = new(
        TransportScriptConstants.TimestampPatternSource,
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex TagLikePattern = new(
        TransportScriptConstants.TagLikePatternSource,
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HtmlTagAttributePattern = new(
        TransportScriptConstants.HtmlTagAttributePatternSource,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex HtmlEntityPattern = new(
        TransportScriptConstants.HtmlEntityPatternSource,
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex LeadingPunctuationPattern = new(
        TransportScriptConstants.LeadingPunctuationPatternSource,
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Parse skips blocks that open with one of these tags, but only in a script that has the
    /// WebVTT signature; see IsMetadataLine for the exact match rule.
    /// </summary>
    private static readonly string[] NonSpeechTags =
        [TransportScriptConstants.MusicTag, TransportScriptConstants.SoundEffectsTag, TransportScriptConstants.ApplauseTag];
    private static readonly Regex DuplicateWhitespacePattern = new(
        TransportScriptConstants.DuplicateWhitespacePatternSource,
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Parse drops a first line repeated from the previous cue when the new cue starts at most
    /// MaxActualOverlapThreshold after the previous end; when that line is the cue's only line, it
    /// is dropped only if the cue lasts no longer than MaxCorrectedOverlapThreshold.
    /// </summary>
    private static readonly TimeSpan MaxCorrectedOverlapThreshold = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan MaxActualOverlapThreshold = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Writes <paramref name="entries"/> as a WebVTT script, optionally preceded by a
    /// <paramref name="note"/> block.
    /// </summary>
    public static string ToWebVtt(
        IReadOnlyList<TranscriptSegment> entries,
        string note = null)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // The header is followed by a blank line, as WebVTT requires before the first block.
        StringBuilder builder = new("WEBVTT\n\n");

        // A null or whitespace-only note writes no NOTE block; otherwise its trimmed non-blank
        // lines follow the NOTE header and a blank line closes the block, so a note "a\n\n b" is
        // written as the two lines "a" and "b".
        if (!string.IsNullOrWhiteSpace(note))
        {
            string[] lines = SplitTextIntoLines(note)
                .Select((line) => line.Replace("\n", " ", StringComparison.Ordinal))
                .ToArray();

            if (lines.Length == 1)
            {
                builder.Append("NOTE\n").Append(lines[0]).Append("\n\n");
            }
            else if (lines.Length > 1)
            {
                builder.Append("NOTE\n");
                foreach (string line in lines)
                {
                    builder.Append(line).Append('\n');
                }

                builder.Append('\n');
            }
        }

        // Segments whose text has no non-blank line are skipped, so no cue with an empty payload
        // is written; cues get no identifier line.
        foreach (TranscriptSegment entry in SortedByStart(entries))
        {
            List<string> lines = SplitTextIntoLines(entry.Text);
            if (lines.Count == 0)
            {
                continue;
            }

            AppendTimeRange(builder, entry, '.');
            foreach (string line in lines)
            {
                // Only WebVTT text is escaped, because WebVTT cue text is read as markup; tags
                // recognised by EscapeForHtml are kept.
                builder.Append(EscapeForHtml(line)).Append('\n');
            }

            builder.Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Writes <paramref name="entries"/> as a numbered SRT script.
    /// </summary>
    public static string ToSrt(IReadOnlyList<TranscriptSegment> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        StringBuilder builder = new();
        int index = 0;

        foreach (TranscriptSegment entry in SortedByStart(entries))
        {
            List<string> lines = SplitTextIntoLines(entry.Text);
            if (lines.Count == 0)
            {
                continue;
            }

            // The number rises only for cues that are written, so skipped empty segments leave no
            // gaps: segments with text "a", "" and "b" are numbered 1 and 2.
            ++index;
            builder.Append(index.ToString(CultureInfo.InvariantCulture)).Append('\n');
            // SRT puts a comma before the milliseconds where WebVTT uses a dot.
            AppendTimeRange(builder, entry, ',');

            foreach (string line in lines)
            {
                builder.Append(line.Replace("\n", " ", StringComparison.Ordinal)).Append('\n');
            }

            builder.Append('\n');
        }

        return builder.ToString();
    }

    /// <summary>
    /// Parses a WebVTT or SRT transcript script into segments.
    /// </summary>
    public static IReadOnlyList<TranscriptSegment> Parse(string script)
    {
        ArgumentNullException.ThrowIfNull(script);

        // The CRLF pair is replaced before a lone CR, so a Windows line ending gives one break
        // rather than an extra empty line.
        string[] lines = script
            .Replace(TransportScriptConstants.SignatureFirstCharInvalid, string.Empty, StringComparison.Ordinal)
            .Replace(TransportScriptConstants.ByteOrderMark, TransportScriptConstants.SignatureFirstChar, StringComparison.Ordinal)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n');

        // Only a script whose first non-blank line starts with the signature character after
        // trimming counts as WebVTT; an SRT script, which opens with a cue number, does not, so
        // the header skip and the metadata skip stay off for it.
        bool hasSignature = lines.FirstOrDefault((line) => line.Trim().Length > 0)
            ?.TrimStart().StartsWith(TransportScriptConstants.SignatureFirstChar, StringComparison.Ordinal) ?? false;

        List<(TimeSpan Start, TimeSpan End, List<string> Lines)> parsed = new();
        int index = 0;

        if (hasSignature)
        {
            // Skip the header lines until the first empty line or the first timestamped cue.
            while (index < lines.Length && lines[index].Length > 0)
            {
                // A cue line stops the skip without being consumed, so a script with no blank line
                // after its header still yields its first cue.
                if (TryParseTimestampLine(lines[index], out TimeSpan skippedStart, out _))
                {
                    break;
                }

                ++index;
            }
        }

        while (index < lines.Length)
        {
            string line = lines[index];

            if (TryParseTimestampLine(line, out TimeSpan start, out TimeSpan end))
            {
                ++index;

                List<string> textLines = new();
                for (; index < lines.Length; ++index)
                {
                    string textLine = lines[index];
                    // Cue text ends at a blank line, at a timestamp line, or at a line just before
                    // a timestamp line that is all digits (an SRT cue number) or follows a
                    // whitespace-only line after some text; in "Hi\n2\n00:00:05,000 -->
                    // 00:00:06,000" the "2" ends the first cue and is then skipped by the outer
                    // loop.
                    if (textLine.Length == 0 || IsTimestampLine(textLine) ||
                        (index + 1 < lines.Length && IsTimestampLine(lines[index + 1]) &&
                         (IsSubtitleSequenceNumber(textLine.Trim()) || (textLines.Count > 0 && string.IsNullOrWhiteSpace(lines[index - 1])))))
                    {
                        break;
                    }

                    textLines.Add(textLine);
                }

                // An end earlier than the start is clamped to the start, giving a zero-length cue;
                // lines are cleaned here, before the repeat check compares them.
                parsed.Add((start, end < start ? start : end, SanitizeLines(textLines)));
            }
            else if (hasSignature && IsMetadataLine(line))
            {
                // Skip the metadata block up to the next empty line.
                while (index < lines.Length && lines[index].Length > 0)
                {
                    ++index;
                }
            }
            else
            {
                // Any other line, such as a header remnant, a cue number or a timestamp line whose
                // values fail to parse, is skipped one at a time.
                ++index;
            }
        }

        // A cue that starts shortly after the previous one and opens with the previous
        // cue's last line drops that repeated line.
        List<TranscriptSegment> segments = new(parsed.Count);
        // These hold the last parsed cue that had any cleaned line, in script order rather than
        // sorted order.
        string previousText = null;
        TimeSpan previousEnd = TimeSpan.Zero;

        foreach ((TimeSpan start, TimeSpan end, List<string> textLines) in parsed)
        {
            // The last line is taken before any removal, so a cue whose only line is dropped as a
            // repeat still becomes the reference for the next cue.
            string lastLine = textLines.Count > 0 ? NormalizeRepeatedText(textLines[^1]) : null;

            // The comparison ignores case, tags and whitespace runs; the gap start - previousEnd
            // is negative when cues overlap and then always passes the one-second test.
            if (previousText != null &&
                textLines.Count > 0 &&
                string.Equals(NormalizeRepeatedText(textLines[0]), previousText, StringComparison.OrdinalIgnoreCase) &&
                start - previousEnd <= MaxActualOverlapThreshold)
            {
                // Example: the previous cue ends at 4.000 s on "hello"; a cue from 4.500 s with
                // lines "hello" and "world" loses "hello", while a one-line "hello" cue from 4.500
                // s is kept if it lasts 0.2 s and dropped if it lasts 0.1 s.
                if (textLines.Count > 1 || end - start <= MaxCorrectedOverlapThreshold)
                {
                    textLines.RemoveAt(0);
                }
            }

            if (lastLine != null)
            {
                previousText = lastLine;
                previousEnd = end;
            }

            // A cue left with no lines, after cleaning or after the repeat removal, is not
            // emitted.
            if (textLines.Count == 0)
            {
                continue;
            }

            segments.Add(new TranscriptSegment(start, end, string.Join('\n', textLines)));
        }

        // OrderBy is stable, so cues with equal starts keep their script order.
        return segments.OrderBy((segment) => segment.Start).ToArray();
    }

    /// <summary>
    /// Negative and zero times print as zero, and other values are rounded to whole milliseconds
    /// with halves going away from zero; hours are not wrapped. Example: 3723.4567 s gives 3723457
    /// ms and "01:02:03.457" with a dot separator.
    /// </summary>
    internal static string FormatTimestamp(TimeSpan time, char millisecondsSeparator)
    {
        long totalMilliseconds = time <= TimeSpan.Zero
            ? 0L
            : (long)Math.Round(time.TotalMilliseconds, MidpointRounding.AwayFromZero);
        long hours = totalMilliseconds / 3600000L;
        long minutes = totalMilliseconds / 60000L % 60L;
        long seconds = totalMilliseconds / 1000L % 60L;
        long milliseconds = totalMilliseconds % 1000L;

        return string.Create(
            CultureInfo.InvariantCulture,
            $"{hours:00}:{minutes:00}:{seconds:00}{millisecondsSeparator}{milliseconds:000}");
    }

    /// <summary>
    /// Null entries are dropped and the rest are sorted stably by start; ToArray fixes that order
    /// once for the caller's loop.
    /// </summary>
    private static IEnumerable<TranscriptSegment> SortedByStart(IReadOnlyList<TranscriptSegment> entries) =>
        entries
            .Where((entry) => entry != null)
            .OrderBy((entry) => entry.Start)
            .ToArray();

    private static void AppendTimeRange(StringBuilder builder, TranscriptSegment entry, char millisecondsSeparator)
    {
        // A reversed range is written as a zero-length one: start 5 s and end 3 s give
        // "00:00:05.000 --> 00:00:05.000" in WebVTT.
        TimeSpan endTime = entry.End < entry.Start ? entry.Start : entry.End;

        builder.Append(FormatTimestamp(entry.Start, millisecondsSeparator))
            .Append(" " + TransportScriptConstants.TimeRangeArrow + " ")
            .Append(FormatTimestamp(endTime, millisecondsSeparator))
            .Append('\n');
    }

    /// <summary>
    /// A lone CR becomes a break like LF, the empty piece a CRLF pair leaves behind is dropped, and
    /// every piece is trimmed, so the list never holds an empty or padded line; null or empty text
    /// gives an empty list.
    /// </summary>
    private static List<string> SplitTextIntoLines(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new List<string>();
        }

        return text
            .Replace(TransportScriptConstants.ByteOrderMark, TransportScriptConstants.SignatureFirstChar, StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Split('\n')
            .Select((line) => line.Trim())
            .Where((line) => line.Length > 0)
            .ToList();
    }

    /// <summary>
    /// Every '&gt;' and '&amp;' is escaped, while a '&lt;' is copied as a tag only when a match of
    /// HtmlTagAttributePattern starts there: "a &lt; b" becomes "a &amp;lt; b" and
    /// "&lt;B&gt;x&lt;/B&gt;" becomes "&lt;b&gt;x&lt;/b&gt;".
    /// </summary>
    private static string EscapeForHtml(string text)
    {
        StringBuilder builder = new(text.Length + 8);

        for (int i = 0; i < text.Length; ++i)
        {
            char ch = text[i];

            if (ch == '<')
            {
                // Preserve recognised tags but escape the rest.
                Match tag = HtmlTagAttributePattern.Match(text, i);
                // The regex may find a later tag, so a match counts only when it begins exactly at i;
                // it is copied in lower case and its whole length is skipped, so its brackets are not escaped.
                if (tag.Success && tag.Index == i)
                {
                    builder.Append(tag.Value.ToLowerInvariant());
                    i += tag.Length - 1;
                }
                else
                {
                    builder.Append(TransportScriptConstants.HtmlLessThanEntity);
                }
            }
            else if (ch == '>')
            {
                builder.Append(TransportScriptConstants.HtmlGreaterThanEntity);
            }
            else if (ch == '&')
            {
                builder.Append(TransportScriptConstants.HtmlAmpersandEntity);
            }
            else
            {
                builder.Append(ch);
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Only the pattern is checked, not the parsed values, so in Parse a line that matches but
    /// fails ParseTimeSpan still ends a cue's text without starting a new cue.
    /// </summary>
    private static bool IsTimestampLine(string line) =>
        line.Contains(TransportScriptConstants.TimeRangeArrow, StringComparison.Ordinal) && TimestampPattern.IsMatch(line);

    private static bool TryParseTimestampLine(string line, out TimeSpan start, out TimeSpan end)
    {
        start = TimeSpan.Zero;
        end = TimeSpan.Zero;

        // The plain substring test runs first as a cheap filter before the regex.
        if (!line.Contains(TransportScriptConstants.TimeRangeArrow, StringComparison.Ordinal))
        {
            return false;
        }

        Match match = TimestampPattern.Match(line);
        // Both values must parse; if the end fails, start may already hold a value, but callers
        // read the outputs only when true is returned.
        return match.Success &&
               ParseTimeSpan(match.Groups[TransportScriptConstants.StartGroupName].Value, out start) &&
               ParseTimeSpan(match.Groups[TransportScriptConstants.EndGroupName].Value, out end);
    }

    /// <summary>
    /// Parses an <c>hh:mm:ss.fff</c> (or <c>mm:ss.fff</c>) timestamp.
    /// </summary>
    private static bool ParseTimeSpan(string value, out TimeSpan time)
    {
        time = TimeSpan.Zero;
        long milliseconds = 0L;

        // A fraction after '.' or ',' is right-padded to three digits, so ".5" reads as 500 ms and
        // ",25" as 250 ms.
        int fractionIndex = value.IndexOfAny(TransportScriptConstants.FractionSeparatorChars);
        string integerPart = fractionIndex >= 0 ? value[..fractionIndex] : value;
        if (fractionIndex >= 0 &&
            !long.TryParse(
                value[(fractionIndex + 1)..].PadRight(
                    TransportScriptConstants.FractionTimestampDigits,
                    TransportScriptConstants.FractionPaddingZero),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out milliseconds))
        {
            return false;
        }

        // Three colon groups read as hours, minutes and seconds and two as minutes and seconds;
        // any other count fails, and NumberStyles.None makes an empty, spaced or signed group fail
        // too.
        string[] values = integerPart.Split(TransportScriptConstants.TimestampSeparator);
        long hours = 0L;
        long minutes;
        long seconds;

        if (values.Length == TransportScriptConstants.FullTimestampGroupCount)
        {
            if (!long.TryParse(values[0], NumberStyles.None, CultureInfo.InvariantCulture, out hours) ||
                !long.TryParse(values[1], NumberStyles.None, CultureInfo.InvariantCulture, out minutes) ||
                !long.TryParse(values[2], NumberStyles.None, CultureInfo.InvariantCulture, out seconds))
            {
                return false;
            }
        }
        else if (values.Length == TransportScriptConstants.PartialTimestampGroupCount)
        {
            if (!long.TryParse(values[0], NumberStyles.None, CultureInfo.InvariantCulture, out minutes) ||
                !long.TryParse(values[1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds))
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        // Hour counts above MaximumTimestampHours are refused.
        if (hours > TransportScriptConstants.MaximumTimestampHours)
        {
            return false;
        }

        // Example: "01:02:03,5" gives ((1 × 60 + 2) × 60 + 3) × 1000 + 500 = 3723500 ms.
        time = TimeSpan.FromMilliseconds(
            ((hours * TransportScriptConstants.MinutesPerHour + minutes) * TransportScriptConstants.SecondsPerMinute + seconds)
            * TransportScriptConstants.MillisecondsPerSecond
            + milliseconds);
        return true;
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, and the tag must end the line or be followed by a
    /// space or tab, so "[MUSIC] playing" counts but "[MUSIC]x" and "[music]" do not.
    /// </summary>
    private static bool IsMetadataLine(string line)
    {
        foreach (string prefix in NonSpeechTags)
        {
            if (line.StartsWith(prefix, StringComparison.Ordinal) &&
                (line.Length == prefix.Length || line[prefix.Length] == '\t' ||
                 line[prefix.Length] == ' '))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Callers pass trimmed text, and an empty string is not a sequence number.
    /// </summary>
    private static bool IsSubtitleSequenceNumber(string value) =>
        value.Length > 0 && value.All(char.IsAsciiDigit);

    /// <summary>
    /// Lines that are empty after SanitizeLine, or that are empty once TextMetrics.StripTags has
    /// run and the rest is trimmed, are dropped; the remaining lines keep their order.
    /// </summary>
    private static List<string> SanitizeLines(List<string> lines)
    {
        List<string> sanitized = new(lines.Count);

        foreach (string value in lines)
        {
            string line = SanitizeLine(value);
            if (line.Length == 0 || TextMetrics.StripTags(line).Trim().Length == 0)
            {
                continue;
            }

            sanitized.Add(line);
        }

        return sanitized;
    }

    /// <summary>
    /// Each step is guarded by a cheap character test, so plain lines never reach the regexes.
    /// </summary>
    private static string SanitizeLine(string value)
    {
        string text = value;

        if (text.Contains('{', StringComparison.Ordinal))
        {
            // Brace blocks are removed together with the whitespace around them: "{x} Hi" becomes
            // "Hi".
            text = LeadingPunctuationPattern.Replace(text, string.Empty);
        }

        if (text.Contains('<', StringComparison.Ordinal))
        {
            // Tags are stripped in two passes, then the entity pass keeps only non-breaking space
            // entities and removes every other matched entity; these steps run only for lines that
            // contain '<'.
            text = TagLikePattern.Replace(text, string.Empty);
            text = HtmlTagAttributePattern.Replace(text, string.Empty);
            text = HtmlEntityPattern.Replace(text, ReplaceClassTag);
        }

        if (text.Contains('&', StringComparison.Ordinal))
        {
            // Decoding runs after tag removal, so an encoded "&lt;" becomes a literal "<" and is
            // not taken for a tag.
            text = WebUtility.HtmlDecode(text);
        }

        // Only runs of ordinary spaces collapse to one space; tabs and non-breaking spaces inside
        // the line stay as they are, and Trim removes whitespace at both ends.
        return DuplicateWhitespacePattern.Replace(text, TransportScriptConstants.SpaceCharacter).Trim();
    }

    private static string ReplaceClassTag(Match match)
    {
        // The name stands between "&" and ";", so the numeric form reads as "#160".
        string entity = match.Value.Trim('&', ';').ToLowerInvariant();
        // Only the named "nbsp" form and decimal 160 survive; any other matched entity, the hex
        // form of the same character included, is replaced by nothing.
        if (entity != TransportScriptConstants.NonBreakingSpaceEntity &&
            entity != TransportScriptConstants.NumericNonBreakingSpaceEntity)
        {
            return string.Empty;
        }

        // The named form has no decimal group and is rebuilt as "&nbsp;", while the numeric form
        // is rebuilt as "&#160;" for the decoder.
        if (!match.Groups[TransportScriptConstants.DecimalGroupName].Success)
        {
            return "&" + entity + TransportScriptConstants.SemicolonCharacter;
        }

        return TransportScriptConstants.NonBreakingSpaceEntityPrefix + match.Groups[TransportScriptConstants.DecimalGroupName].Value + TransportScriptConstants.SemicolonCharacter;
    }

    /// <summary>
    /// The repeated-line check applies this to both sides, so differing tags or spacing do not hide
    /// a repeat.
    /// </summary>
    private static string NormalizeRepeatedText(string text) =>
        TextMetrics.CollapseWhitespace(TextMetrics.StripTags(text));
}
