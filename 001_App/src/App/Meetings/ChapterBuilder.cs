using App.ModelFit;
using TaskItem = App.Meetings.ActionItem;

namespace App.Meetings;

public static class ChapterBuilder
{
    /// <summary>Recordings shorter than this get no chapters at all.</summary>
    public const double MinimumDurationSeconds = 180d;

    /// <summary>Roughly one chapter per this many seconds of recording.</summary>
    public const double TargetChapterSeconds = 240d;

    public const int MinimumChapterCount = 3;

    public const int MaximumChapterCount = 15;

    /// <summary>A chapter starting closer than this to the previous one is dropped.</summary>
    public const double MinimumChapterGapSeconds = 45d;

    /// <summary>A first chapter starting within this many seconds is moved to the very beginning.</summary>
    public const double FirstChapterMaxStartSeconds = 90d;

    /// <summary>Clips shorter than this are stretched over the following segments where the pause allows.</summary>
    public const double MinimumClipSeconds = 15d;

    /// <summary>Clips longer than this are trimmed from their end.</summary>
    public const double MaximumClipSeconds = 90d;

    /// <summary>
    /// Splits the recording into evenly sized cells (one per target length, clamped to the
    /// minimum and maximum count) and picks the best ranked topic starting in each cell.
    /// </summary>
    public static IReadOnlyList<Chapter> BuildChapters(
        IReadOnlyList<Topic> topics,
        IReadOnlyList<TranscriptSegment> segments,
        double duration)
    {
        ArgumentNullException.ThrowIfNull(topics);
        ArgumentNullException.ThrowIfNull(segments);

        if (duration < MinimumDurationSeconds || topics.Count == 0 || segments.Count == 0)
        {
            return Array.Empty<Chapter>();
        }

        // Worked example: a 1000 s recording rounds 4.17 to 4 chapters of 250 s each; 30 s clamps
        // up to 3 and 2 hours clamps down to 15.
        var desired = (int)Math.Clamp(Math.Round(duration / TargetChapterSeconds), MinimumChapterCount, MaximumChapterCount);
        var cellSize = duration / desired;

        // Topics pointing outside the segment list are skipped rather than throwing, and any
        // starting at or after the duration can never be picked.
        var candidates = topics
            .Where(it => it.Line >= 0 && it.Line < segments.Count)
            .Select(it => (Start: segments[it.Line].Start.TotalSeconds, it.Title, it.Rank))
            .Where(it => it.Start < duration)
            .ToList();

        var chosen = new List<Chapter>();

        for (int cell = 0; cell < desired; cell++)
        {
            var start = cell * cellSize;
            // The last cell has no upper bound, so a topic whose start rounds just under the
            // duration still lands in a cell.
            var end = cell == desired - 1 ? double.MaxValue : (cell + 1) * cellSize;
            var winner = candidates
                .Where(it => it.Start >= start && it.Start < end)
                .OrderBy(it => it.Rank)
                .ThenBy(it => it.Start)
                .Select(it => new Chapter(it.Start, it.Title))
                .FirstOrDefault();

            if (winner == null)
            {
                continue;
            }

            // The gap is measured against the last kept chapter, not the last cell, so one skipped
            // cell does not relax the rule.
            if (chosen.Count == 0 || winner.Seconds - chosen[^1].Seconds >= MinimumChapterGapSeconds)
            {
                chosen.Add(winner);
            }
        }

        // Snapping to zero runs after the gap filter, so it can shorten the gap to the second
        // chapter below the minimum.
        if (chosen.Count > 0 && chosen[0].Seconds <= FirstChapterMaxStartSeconds)
        {
            chosen[0] = chosen[0] with { Seconds = 0 };
        }

        // A single chapter is not worth showing, so fewer than two yields an empty list.
        if (chosen.Count < 2)
        {
            return new List<Chapter>();
        }

        return chosen;
    }

    /// <summary>
    /// Maps each clip onto its transcript segments, trims or stretches it towards a usable
    /// length and keeps the best scored clips that do not overlap each other.
    /// </summary>
    public static IReadOnlyList<Highlight> BuildChapters(
        IReadOnlyList<Clip> clips,
        IReadOnlyList<TranscriptSegment> segments,
        double duration)
    {
        ArgumentNullException.ThrowIfNull(clips);
        ArgumentNullException.ThrowIfNull(segments);

        // Worked example: 1800 s gives 6 + 2 = 8 highlights; the result is clamped to between 3
        // and 12.
        var limit = (int)Math.Clamp(Math.Round(duration / 300d) + 2d, 3d, 12d);
        var ranges = new List<Highlight>();

        foreach (var clip in clips)
        {
            // Clips with indices outside the segments or reversed are dropped silently.
            if (clip.From < 0 || clip.To >= segments.Count || clip.From > clip.To)
            {
                continue;
            }

            var first = clip.From;
            var last = clip.To;

            double SpanSeconds() => (segments[last].End - segments[first].Start).TotalSeconds;

            // Trimming stops at the first segment, so a single segment longer than the maximum
            // stays as it is.
            while (last > first && SpanSeconds() > MaximumClipSeconds)
            {
                last -= 1;
            }

            // Stretching only crosses pauses shorter than 2 seconds, so a short clip before a long
            // silence stays short.
            while (SpanSeconds() < MinimumClipSeconds
                && last + 1 < segments.Count
                && (segments[last + 1].Start - segments[last].End).TotalSeconds < 2d)
            {
                last += 1;
            }

            var length = SpanSeconds();

            // The accepted band is wider than the minimum and maximum clip lengths, which lets
            // slightly short or long clips through after trimming and stretching.
            if (length >= 9d && length <= 120.6)
            {
                ranges.Add(new Highlight(segments[first].Start.TotalSeconds, segments[last].End.TotalSeconds, clip.Title, clip.Score));
            }
        }

        var selected = new List<Highlight>();

        // Greedy by score: once a clip is taken, any lower scored clip overlapping it is discarded
        // even if it would fit elsewhere.
        foreach (var candidate in ranges.OrderByDescending(it => it.Score).ThenBy(it => it.Start))
        {
            // Ranges that only touch at an edge do not count as overlapping.
            if (selected.Count < limit && selected.All(it => candidate.End <= it.Start || candidate.Start >= it.End))
            {
                selected.Add(candidate);
            }
        }

        return selected;
    }

    /// <summary>Keeps the first of each set of items whose normalized words are equal, up to <paramref name="max"/> items.</summary>
    public static IReadOnlyList<string> DistinctTasks(IEnumerable<string> items, int max)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();

        foreach (var item in items)
        {
            var key = string.Join(' ', TextSearch.Tokenize(item));

            // Items that tokenize to nothing are skipped; duplicates are still recorded after the
            // limit is reached, though nothing more is added.
            if (key.Length > 0 && seen.Add(key) && result.Count < max)
            {
                result.Add(item);
            }
        }

        return result;
    }

    /// <summary>Keeps the first of each set of tasks whose normalized words are equal, up to <paramref name="max"/> tasks.</summary>
    public static IReadOnlyList<TaskItem> DistinctTasks(IEnumerable<TaskItem> tasks, int max)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<TaskItem>();

        foreach (var task in tasks)
        {
            var key = string.Join(' ', TextSearch.Tokenize(task.What));

            if (key.Length > 0 && seen.Add(key) && result.Count < max)
            {
                result.Add(task);
            }
        }

        return result;
    }
}
