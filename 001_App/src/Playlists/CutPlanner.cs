using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using App.Layout;
using App.Strings;

namespace Playlists;

/// <summary>
/// Plans cuts of filler words in a transcript: flattens sentences into words with paragraph
/// marks, turns runs of filler words into cut ranges and derives the ranges to keep.
/// </summary>
public static partial class CutPlanner
{
    public const double EdgePadding = 0.12;
    public const double ParagraphGap = 1.2;
    public const int MaxParagraphWords = 55;
    private const double MinSegmentLength = 0.05;
    private const double EndTolerance = 0.04;
    private const double WordLookupSlack = 0.35;

    [GeneratedRegex("^(?:u+h+m+|u+m{2,}|u+h{2,}|e+r+m+|e+r{2,}|h+m+|m+h+m+|m{3,}|e+h+m*|e{2,}|ä+h+m*|ö+h+|e+u+h+|h+e+u+|y{3,})$", RegexOptions.CultureInvariant)]
    private static partial Regex FillerPattern();

    [GeneratedRegex("^(?:u+m|u+h|e+r)$", RegexOptions.CultureInvariant)]
    private static partial Regex ShortFillerPattern();

    private static readonly char[] TrimmedPunctuation =
    {
        '.', ',', '!', '?', '…', ';', ':', '"', '\'', '(', ')', '[', ']', '-', '–', '—', '„', '“', '”', '«', '»'
    };

    /// <summary>
    /// Flattens the sentences, in start order, into their usable words. A word starts a paragraph
    /// when it is the first one, follows a pause of at least <see cref="ParagraphGap"/> seconds, or
    /// the current paragraph already holds <see cref="MaxParagraphWords"/> words.
    /// </summary>
    public static IReadOnlyList<TimedWord> FlattenWords(IReadOnlyList<TimedSentence> sentences)
    {
        var words = new List<TimedWord>();
        double? previousEnd = null;
        var paragraphWords = 0;
        foreach (var sentence in sentences.OrderBy(s => s.Start))
        {
            var usable = sentence.Words.Where(w => !string.IsNullOrWhiteSpace(w.Text) && w.End >= w.Start).ToList();
            if (usable.Count == 0)
            {
                continue;
            }

            // The gap is measured from the previous usable sentence's end, so skipped sentences
            // never break a paragraph. The word limit is checked only at sentence boundaries, so a
            // paragraph can exceed 55 words by up to one sentence.
            var startsParagraph = previousEnd is null || sentence.Start - previousEnd.Value >= ParagraphGap || paragraphWords >= MaxParagraphWords;
            if (startsParagraph)
            {
                paragraphWords = 0;
            }

            for (var i = 0; i < usable.Count; i++)
            {
                var word = usable[i];
                // Only the first usable word of a sentence carries the paragraph mark; text is
                // trimmed here, so later matching sees no outer whitespace.
                words.Add(new TimedWord(word.Start, word.End, word.Text.Trim(), startsParagraph && i == 0));
            }

            // Counts whole sentences, which is why the limit can be overshot.
            paragraphWords += usable.Count;
            previousEnd = sentence.End;
        }

        return words;
    }

    /// <summary>
    /// Turns each run of consecutive marked words into one cut, reaching to the middle of the
    /// pauses around it (or <see cref="EdgePadding"/> past the first/last word), optionally
    /// trimmed to the audio, clamped to <paramref name="range"/>; overlapping cuts are merged.
    /// </summary>
    public static IReadOnlyList<Segment> BuildCuts(IReadOnlyList<TimedWord> words, IReadOnlySet<int> indices, Segment range, Envelope? sound = null)
    {
        var cuts = new List<Segment>();
        // Indices refer to positions in words; an empty set or empty range yields no cuts.
        if (range.Length <= 0d || indices.Count == 0)
        {
            return cuts;
        }

        var i = 0;
        while (i < words.Count)
        {
            if (!indices.Contains(i))
            {
                i++;
                continue;
            }

            var first = i;
            while (i + 1 < words.Count && indices.Contains(i + 1))
            {
                i++;
            }

            var last = i;
            i++;

            // Example: previous word ends at 2.0 and the filler starts at 2.4, so the cut starts
            // at 2.2, halfway into the pause.
            var start = first > 0 ? Midpoint(words[first - 1].End, words[first].Start) : words[first].Start - EdgePadding;
            var end = last + 1 < words.Count ? Midpoint(words[last].End, words[last + 1].Start) : words[last].End + EdgePadding;
            if (sound != null)
            {
                var trimmedStart = first > 0 ? sound.FindTrimPoint(words[first - 1].End, words[first].Start, start) : start;
                var trimmedEnd = last + 1 < words.Count ? sound.FindTrimPoint(words[last].End, words[last + 1].Start, end) : end;
                // The audio-trimmed bounds are used only together and only if they still span at
                // least 0.05 s; otherwise the midpoints stand.
                if (trimmedEnd - trimmedStart >= MinSegmentLength)
                {
                    start = trimmedStart;
                    end = trimmedEnd;
                }
            }

            start = Math.Max(start, range.Start);
            end = Math.Min(end, range.End);
            // Cuts clamped to under 0.05 s, including ones lying wholly outside the range, are
            // dropped.
            if (end - start < MinSegmentLength)
            {
                continue;
            }

            // Runs are visited in word order, so a cut can only overlap the one added just before
            // it when words are in start order.
            if (cuts.Count > 0 && start <= cuts[^1].End)
            {
                // Keeps the larger end so a shorter overlapping cut never shrinks the merged one.
                cuts[^1] = cuts[^1] with { End = Math.Max(cuts[^1].End, end) };
                continue;
            }

            cuts.Add(new Segment(start, end));
        }

        return cuts;
    }

    /// <summary>
    /// The parts of <paramref name="range"/> left after the cuts, narrowed to the given keep ranges
    /// if there are any. Without cuts, the keep ranges (or null when there are none).
    /// </summary>
    public static IReadOnlyList<Segment>? KeepSegments(Segment range, IReadOnlyList<Segment> cuts, IReadOnlyList<Segment>? keepRanges)
    {
        var hasKeepRanges = keepRanges != null && keepRanges.Count > 0;
        if (cuts.Count == 0)
        {
            // Null, not an empty list, signals nothing to narrow; callers must tell it apart from
            // an empty result.
            return hasKeepRanges ? keepRanges : null;
        }

        var kept = Complement(range, cuts);
        if (!hasKeepRanges)
        {
            return kept;
        }

        // Non-null here because hasKeepRanges was true.
        return Intersect(kept, keepRanges!);
    }

    public static double TotalLength(IReadOnlyList<Segment> segments) => segments.Sum(s => s.Length);

    /// <summary>
    /// Index of the last word starting at or before <paramref name="time"/>, provided the time lies
    /// no more than <see cref="WordLookupSlack"/> seconds past its end; words must be in start order.
    /// </summary>
    public static int? FindWordAt(IReadOnlyList<TimedWord> words, double time)
    {
        var low = 0;
        var high = words.Count - 1;
        var found = -1;
        while (low <= high)
        {
            var middle = (low + high) / 2;
            if (words[middle].Start <= time)
            {
                found = middle;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        // Written as a negated comparison so a NaN time also yields null. Example: a word ending
        // at 3.0 still matches at 3.35 but not at 3.36.
        if (found < 0 || !(time <= words[found].End + WordLookupSlack))
        {
            return null;
        }

        return found;
    }

    /// <summary>End of the cut that <paramref name="time"/> falls into (short of its last <see cref="EndTolerance"/> seconds), if any.</summary>
    public static double? FindCutEnd(IReadOnlyList<Segment> cuts, double time)
    {
        foreach (var cut in cuts)
        {
            // The last 0.04 s of a cut counts as outside, so a time already at the cut's end is
            // not sent back to the same end.
            if (time >= cut.Start && time < cut.End - EndTolerance)
            {
                return cut.End;
            }

            // Assumes cuts are sorted by start; the scan stops at the first cut beginning after
            // the time.
            if (cut.Start > time)
            {
                break;
            }
        }

        return null;
    }

    public static IReadOnlyList<int> FindFillerIndices(IReadOnlyList<TimedWord> words, string language)
    {
        var indices = new List<int>();
        for (var i = 0; i < words.Count; i++)
        {
            if (IsFiller(words[i].Text, language))
            {
                indices.Add(i);
            }
        }

        return indices;
    }

    public static bool IsFiller(string text, string language)
    {
        var normalized = text.Trim().Trim(TrimmedPunctuation).ToLowerInvariant();
        // Single characters are never fillers, so "m" or "e" alone is kept.
        if (normalized.Length < 2)
        {
            return false;
        }

        return FillerPattern().IsMatch(normalized) ||
               string.Equals(language, StringTable.ShortFillerLanguage(), StringComparison.OrdinalIgnoreCase) && ShortFillerPattern().IsMatch(normalized);
    }

    private static double Midpoint(double a, double b) => (a + b) / 2d;

    private static List<Segment> Complement(Segment range, IReadOnlyList<Segment> cuts)
    {
        var kept = new List<Segment>();
        var position = range.Start;
        foreach (var cut in cuts.OrderBy(c => c.Start))
        {
            // Gaps under 0.05 s before a cut are not kept, so tiny slivers between close cuts
            // disappear.
            if (cut.Start - position >= MinSegmentLength)
            {
                // Clamped to range end in case a cut begins past it.
                kept.Add(new Segment(position, Math.Min(cut.Start, range.End)));
            }

            // Max keeps the position from moving backwards when a cut lies inside an earlier one.
            position = Math.Max(position, cut.End);
            if (position >= range.End)
            {
                break;
            }
        }

        // The tail after the last cut is kept under the same 0.05 s minimum.
        if (range.End - position >= MinSegmentLength)
        {
            kept.Add(new Segment(position, range.End));
        }

        return kept;
    }

    private static List<Segment> Intersect(IReadOnlyList<Segment> first, IReadOnlyList<Segment> second)
    {
        var result = new List<Segment>();
        var left = first.OrderBy(s => s.Start).ToList();
        var right = second.OrderBy(s => s.Start).ToList();
        var i = 0;
        var j = 0;
        while (i < left.Count && j < right.Count)
        {
            // Overlap of the current pair; pieces under 0.05 s are dropped.
            var start = Math.Max(left[i].Start, right[j].Start);
            var end = Math.Min(left[i].End, right[j].End);
            if (end - start >= MinSegmentLength)
            {
                result.Add(new Segment(start, end));
            }

            // Advances whichever segment ends first, since it cannot overlap anything later on the
            // other side; on equal ends the right side advances.
            if (left[i].End < right[j].End)
            {
                i++;
            }
            else
            {
                j++;
            }
        }

        return result;
    }
}
