/*
 * Builds timed captions from a list of shortcut texts, and builds a panning path for a zoom
 * segment from pointer samples. Input in each method is filtered to finite values and sorted by
 * time before use.
 */
using App.Strings;
using Playlists;

namespace App.Layout
{
    public static class CueBuilder
    {
        public const double MaxCueLength = 1.5;
        public const double MinCueDuration = 0.5;
        private const double DeadZoneFactor = 0.6;

        public static IReadOnlyList<Caption> BuildCues(IReadOnlyList<(double Time, string Text)> shortcuts, double duration)
        {
            // Drops entries that are non-finite, negative, at or past duration, or blank.
            var valid = shortcuts.Where(item => double.IsFinite(item.Time) && item.Time >= 0 && item.Time < duration && !string.IsNullOrWhiteSpace(item.Text)).OrderBy(item => item.Time).ToList();
            var groups = new List<(double Time, List<string> Texts)>();
            foreach (var (time, text) in valid)
            {
                // Compares against the group's first time, not its latest entry, so a group spans
                // under 0.5 s.
                if (groups.Count > 0 && time - groups[^1].Time < MinCueDuration)
                    groups[^1].Texts.Add(text.Trim());
                else
                    groups.Add((time, new List<string> { text.Trim() }));
            }

            var cues = new List<Caption>();
            for (var index = 0; index < groups.Count; index++)
            {
                var start = groups[index].Time;
                var next = index + 1 < groups.Count ? groups[index + 1].Time : duration;
                // Example: groups at 1.0 and 2.0, duration 2.2. The first cue ends at 2.0; the
                // second ends at 2.2.
                var end = Math.Min(Math.Min(start + MaxCueLength, next), duration);
                // That 0.2 s cue is moved back to start at 1.7 so it lasts 0.5 s.
                if (end - start < MinCueDuration) start = Math.Max(0, end - MinCueDuration);
                cues.Add(new Caption(start, end, 0, string.Join(StringTable.XJ(), groups[index].Texts), 0.5, 0.86, 0.05, StringTable.Xj(), true, string.Empty, 1, null));
            }
            return cues;
        }

        public static ZoomSegment BuildGlidePath(ZoomSegment segment, IReadOnlyList<(double Time, double X, double Y)> pointer)
        {
            var samples = pointer.Where(item => double.IsFinite(item.Time) && double.IsFinite(item.X) && double.IsFinite(item.Y)).OrderBy(item => item.Time).ToList();
            if (samples.Count == 0 || samples[^1].Time < segment.Start || samples[0].Time > segment.End) return segment;
            // Zoom 2 gives margin 0.25 and dead zone 0.15; zooms below 1 count as 1.
            var margin = MinCueDuration / Math.Max(1, segment.Zoom);
            var deadZone = margin * DeadZoneFactor;
            (double X, double Y) ClampPlace((double X, double Y) place) => (Math.Clamp(place.X, margin, 1 - margin), Math.Clamp(place.Y, margin, 1 - margin));
            // The start point comes from the last sample at or before the segment start, or else
            // the earliest sample.
            var before = samples.LastOrDefault(item => item.Time <= segment.Start);
            var first = ClampPlace(before == default ? (samples[0].X, samples[0].Y) : (before.X, before.Y));
            var points = new List<PanPoint> { new PanPoint(segment.Start, first.X, first.Y) };
            var current = first;
            var busyUntil = segment.Start;
            foreach (var (time, pointX, pointY) in samples)
            {
                // Samples arriving while a move is still running are skipped.
                if (time <= segment.Start || time < busyUntil) continue;
                // Stops at the first move that would end after the segment.
                if (time + MinCueDuration > segment.End) break;
                if (Math.Abs(pointX - current.X) <= deadZone && Math.Abs(pointY - current.Y) <= deadZone) continue;
                var target = ClampPlace((pointX, pointY));
                // Each move holds the old place until the sample time, then glides to the clamped
                // target over 0.5 s.
                points.Add(new PanPoint(time, current.X, current.Y));
                points.Add(new PanPoint(time + MinCueDuration, target.X, target.Y));
                current = target;
                busyUntil = time + MinCueDuration;
            }
            return segment with { Points = points, Glide = true };
        }
    }
}
