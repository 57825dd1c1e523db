/*
 * Converts JSON text describing a meeting recap into typed records and drops anything malformed or
 * rejected by text-quality checks. ParseBriefing and ParseSection parse through TryParse, then
 * read fields with ReadString, ReadInt and ReadArray, which return empty or null rather than
 * throwing on missing or wrongly typed values. Every kept string passes IsRejected, which combines
 * the mixed-script and repetition heuristics. An empty or rejected summary makes the whole result
 * null, while bad list items are skipped one by one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace App.Meetings;

public sealed record Topic(int Line, string Title, int Rank);

public sealed record Clip(int From, int To, string Title, int Score);

public sealed record Briefing(
    string Summary,
    IReadOnlyList<Topic> Topics,
    IReadOnlyList<Clip> Clips,
    IReadOnlyList<string> Decisions,
    IReadOnlyList<ActionItem> Tasks);

public sealed record Section(string Title, string Summary, IReadOnlyList<string> Points);

public static class MeetingParser
{
    public static Briefing? ParseBriefing(string? json, TimeRange range)
    {
        if (!TryParse(json, out var document)) return null;
        using (document)
        {
            var root = document.RootElement;

            var summary = ReadString(root, "summary");
            if (summary.Length == 0 || IsRejected(summary)) return null;

            var topics = new List<Topic>();
            foreach (var t in ReadArray(root, "topics"))
            {
                var title = CleanTitle(ReadString(t, "title"));
                var line = ReadInt(t, "line");
                // A topic is skipped if its line is missing, not an Int32, or outside the
                // inclusive range First..Last.
                if (line is not { } l || l < range.First || l > range.Last) continue;
                if (title.Length == 0 || IsRejected(title)) continue;
                // If two topics share a line, only the first is kept. Rank is the count of topics
                // accepted so far, so ranks run 0, 1, 2 without gaps even when items are skipped.
                if (topics.All(existing => existing.Line != l))
                    topics.Add(new Topic(l, title, topics.Count));
            }

            var clips = new List<Clip>();
            foreach (var c in ReadArray(root, "clips"))
            {
                var title = CleanTitle(ReadString(c, "title"));
                var from = ReadInt(c, "from");
                var to = ReadInt(c, "to");
                if (from is not { } f || to is not { } end) continue;
                // A clip must lie wholly inside the range and must not be reversed. With range
                // 10..20, clip 12..25 is dropped and clip 15..15 is kept.
                if (f < range.First || end > range.Last || f > end) continue;
                if (title.Length == 0 || IsRejected(title)) continue;
                // A missing or non-integer score defaults to 5, and any score is clamped into
                // 1..10, so 0 becomes 1 and 42 becomes 10.
                clips.Add(new Clip(f, end, title, Math.Clamp(ReadInt(c, "score") ?? 5, 1, 10)));
            }

            var decisions = new List<string>();
            foreach (var d in ReadArray(root, "decisions"))
            {
                var text = d.ValueKind == JsonValueKind.String ? CollapseWhitespace(d.GetString()) : string.Empty;
                if (text.Length == 0 || IsRejected(text)) continue;
                decisions.Add(text);
            }

            var tasks = new List<ActionItem>();
            foreach (var t in ReadArray(root, "tasks"))
            {
                var text = CollapseWhitespace(ReadString(t, "text"));
                if (text.Length == 0 || IsRejected(text)) continue;
                var owner = ReadString(t, "owner").ToLowerInvariant();
                // An owner that matches neither constant after lowercasing becomes an empty
                // string. The task itself is still kept.
                tasks.Add(new ActionItem(owner == ActionItem.SelfOwner || owner == ActionItem.OtherOwner ? owner : string.Empty, text));
            }

            return new Briefing(CollapseWhitespace(summary), topics, clips, decisions, tasks);
        }
    }

    public static Section? ParseSection(string? json)
    {
        if (!TryParse(json, out var document)) return null;
        using (document)
        {
            var root = document.RootElement;

            var summary = CollapseWhitespace(ReadString(root, "summary"));
            if (summary.Length == 0 || IsRejected(summary)) return null;

            // Points are deduplicated case-insensitively, so "Ship it" and "ship it" yield one
            // entry. The first occurrence is kept and the original order is preserved.
            var points = ReadArray(root, "points")
                .Select(p => p.ValueKind == JsonValueKind.String ? CollapseWhitespace(p.GetString()) : string.Empty)
                .Where(p => p.Length > 0 && !IsRejected(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var title = CleanTitle(ReadString(root, "title"));
            // A rejected title is blanked, but the section survives. Only the summary can make
            // ParseSection return null.
            return new Section(IsRejected(title) ? string.Empty : title, summary, points);
        }
    }

    /// <summary>
    /// Repetition heuristic: a run of six consecutive words drawn from at most two distinct words,
    /// or twelve or more straight repeats of a single character other than whitespace, digits and dots.
    /// </summary>
    public static bool LooksGarbled(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;

        // An empty separator array makes Split break on any whitespace.
        var words = text.ToLowerInvariant().Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries);
        // Six-word windows slide one word at a time, and text with fewer than six words skips this
        // check. For example, "no no no yes no yes" has two distinct words and returns true.
        for (var i = 0; i + 6 <= words.Length; i++)
        {
            var distinct = new HashSet<string>(StringComparer.Ordinal);
            for (var j = i; j < i + 6; j++) distinct.Add(words[j]);
            if (distinct.Count <= 2) return true;
        }

        var run = 1;
        for (var i = 1; i < text.Length; i++)
        {
            // Whitespace, digits and dots reset the run, so "............" or a long number never
            // triggers. Twelve identical "!" characters do.
            run = text[i] == text[i - 1] && !char.IsWhiteSpace(text[i]) && !char.IsDigit(text[i]) && text[i] != '.' ? run + 1 : 1;
            if (run >= 12) return true;
        }
        return false;
    }

    /// <summary>
    /// True when a single word (letters, apostrophes and hyphens) mixes at least two of the
    /// Latin, Cyrillic and Greek scripts.
    /// </summary>
    public static bool HasMixedScripts(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;

        var hasLatin = false;
        var hasCyrillic = false;
        var hasGreek = false;

        foreach (var character in text)
        {
            var isLetter = char.IsLetter(character) || character is '\'' or '-' or '’';
            if (!isLetter)
            {
                // Any character outside the word set clears all flags, so scripts only count as
                // mixed within a single word. Apostrophes and hyphens keep the word going but mark
                // no script.
                hasLatin = hasCyrillic = hasGreek = false;
                continue;
            }

            // Latin includes the accented block U+00C0 to U+024F as well as ASCII letters.
            hasLatin |= character is (>= 'a' and <= 'z') or (>= 'A' and <= 'Z') or (>= '\u00C0' and <= '\u024F');
            hasCyrillic |= character is >= '\u0400' and <= '\u04FF';
            hasGreek |= character is >= '\u0370' and <= '\u03FF';

            if (((hasLatin ? 1 : 0) + (hasCyrillic ? 1 : 0) + (hasGreek ? 1 : 0)) > 1) return true;
        }
        return false;
    }

    private static bool IsRejected(string? text) => HasMixedScripts(text) || LooksGarbled(text);

    /// <summary>
    /// On true, the caller owns the returned document and must dispose it. A root that is not an
    /// object is disposed here. Only JsonException is caught.
    /// </summary>
    private static bool TryParse(string? json, out JsonDocument? document)
    {
        document = null;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object) return true;
            document.Dispose();
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns an empty string when the element is not an object, the property is absent, or its
    /// value is not a JSON string.
    /// </summary>
    private static string ReadString(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : string.Empty;

    /// <summary>
    /// Returns null for values such as 3.5 or numbers outside the Int32 range, because TryGetInt32
    /// fails on them.
    /// </summary>
    private static int? ReadInt(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    private static IEnumerable<JsonElement> ReadArray(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.Array ? value.EnumerateArray() : Array.Empty<JsonElement>();

    private static string CollapseWhitespace(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Trimming each entry and removing empty ones collapses runs of whitespace, so "  a \n b "
        // becomes "a b".
        return string.Join(' ', text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    private static string CleanTitle(string? text)
    {
        // Quote marks, asterisks, hashes and spaces are stripped from both ends, so "## **Plan**"
        // becomes "Plan".
        var title = CollapseWhitespace(text).Trim('"', '“', '”', '„', '«', '»', '\'', '*', '#', ' ');
        // A single trailing period is removed, but an ellipsis is left alone. "Budget review."
        // becomes "Budget review", while "Next steps..." stays unchanged.
        return title.EndsWith('.') && !title.EndsWith("...", StringComparison.Ordinal) ? title[..^1].TrimEnd() : title;
    }
}
