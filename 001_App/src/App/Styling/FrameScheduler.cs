/*
 * Turns chosen crossfade points into per-clip source frame ranges and a ClipSequence that fills a
 * target length. BuildSchedule orders and filters the points, then calls CreateSchedule
 * repeatedly, feeding back the overlap lengths the built sequence reports until they stop
 * changing. If they never settle on the target total, every change is dropped and a schedule
 * without overlaps is built.
 */
using App.Layout;

namespace App.Styling;

public static class FrameScheduler
{
    public static (IReadOnlyList<ScheduledCrossfadePoint> Points, IReadOnlyList<(long Start, long End)> SourceFrameRanges, ClipSequence Schedule) BuildSchedule(long totalTargetFrames, IReadOnlyList<ScheduledCrossfadePoint> selectedPoints, double frameRate)
    {
        // Clamping to one frame keeps every range non-empty even for a zero or negative target.
        totalTargetFrames = Math.Max(1, totalTargetFrames);
        var requested = new List<ScheduledCrossfadePoint>();
        foreach (var original in selectedPoints.OrderBy(p => p.StartFrame))
        {
            // The first kept point is pinned to frame 0 with no change. Later points must start
            // strictly after the last kept one and before the target end, which drops duplicates.
            var start = requested.Count == 0 ? 0 : original.StartFrame;
            if (requested.Count == 0 || start > requested[^1].StartFrame && start < totalTargetFrames)
            {
                requested.Add(original with { StartFrame = start, Change = requested.Count == 0 ? 0 : Count(original.Change) });
            }
        }
        if (requested.Count == 0) requested.Add(new ScheduledCrossfadePoint(0, 0, 0, 0));

        // Initial overlap guess: 0.5 seconds at 30 fps rounds to 15 frames. Blendable changes get
        // at least one frame and others get none.
        var previousActual = requested.Select((p, i) => i <= 0 || !ChannelMap.IsBlendable(p.Change) ? 0L : Math.Max(1L, (long)Math.Round(p.ChangeSeconds * frameRate))).ToArray();
        for (var iteration = 0; iteration < 8; iteration++)
        {
            var (ranges, schedule) = CreateSchedule(totalTargetFrames, requested, previousActual, frameRate);
            var actual = Enumerable.Range(0, requested.Count).Select(i => i > 0 && schedule.Changes[i - 1] is { Overlaps: true } change ? change.Frames : 0L).ToArray();
            if (actual.SequenceEqual(previousActual) && schedule.TotalFrames == totalTargetFrames) return (requested, ranges, schedule);
            // Lengths that converged with the wrong total will not improve, so go to the fallback.
            if (actual.SequenceEqual(previousActual)) break;
            previousActual = actual;
        }

        var resolved = requested.Select(p => p with { Change = 0 }).ToList();
        var (fallbackRanges, fallbackSchedule) = CreateSchedule(totalTargetFrames, resolved, new long[resolved.Count], frameRate);
        return (resolved, fallbackRanges, fallbackSchedule);
    }

    /// <summary>
    /// Normalized values that ChannelMap marks as special become 1.
    /// </summary>
    private static int Count(int change) { var normalized = ChannelMap.Normalize(change); return !ChannelMap.IsSpecial(normalized) ? normalized : 1; }

    private static (IReadOnlyList<(long, long)> Ranges, ClipSequence Schedule) CreateSchedule(long totalTargetFrames, IReadOnlyList<ScheduledCrossfadePoint> points, long[] actualFrames, double frameRate)
    {
        var ranges = new List<(long, long)>();
        for (var i = 0; i < points.Count; i++)
        {
            var start = points[i].StartFrame;
            // Each range runs to the next start plus that point's overlap. For points at 0 and 100
            // with a 15-frame overlap and a 300-frame target, this gives (0,115) and (100,300).
            var end = i + 1 < points.Count ? Math.Min(totalTargetFrames, points[i + 1].StartFrame + actualFrames[i + 1]) : totalTargetFrames;
            ranges.Add((start, Math.Max(start + 1, end)));
        }
        var steps = ranges.Select((range, index) => ($"clip_{index}", new FrameSpan(0d, range.Item2 - range.Item1, frameRate))).ToList();
        // A boundary with no overlap frames gets change 0. Its length is converted from frames to
        // seconds.
        var changes = Enumerable.Range(1, points.Count - 1).Select(i => (actualFrames[i] > 0 ? points[i].Change : 0, actualFrames[i] / frameRate)).ToList();
        return (ranges, new ClipSequence(steps, changes, frameRate, null, null));
    }
}

/// <summary>
/// A point where the next clip starts in the target, with the channel change (transition) into it and
/// the change's length; <paramref name="Score"/> is how strongly the point was chosen.
/// </summary>
public sealed record ScheduledCrossfadePoint(long StartFrame, int Change, double ChangeSeconds, double Score);
