using App.ModelFit;

namespace Playlists;

/// <summary>
/// Normalizes zoom windows and turns them into the keyframes of a <see cref="ZoomTrack"/>.
/// </summary>
public static class ZoomPlanner
{
    /// <summary>Length of the zoom-in transition at the start of a window.</summary>
    public const double InTransitionTime = 0.35;

    /// <summary>Lead before a window's end where the zoom-out begins.</summary>
    public const double OutLeadTime = 0.5;

    /// <summary>Zoom factor of the unzoomed view.</summary>
    public const double MinZoom = 1d;

    /// <summary>Smallest gap kept between consecutive moves inside a window.</summary>
    public const double MinGap = 0.05;

    /// <summary>Tolerance for comparing times against the timeline's bounds.</summary>
    public const double Epsilon = 0.0005;

    /// <summary>
    /// The window clamped into the timeline of <paramref name="duration"/> seconds, its zoom into
    /// range, and its points ordered and kept between the transitions.
    /// </summary>
    public static ZoomSegment NormalizeSegment(ZoomSegment segment, double duration)
    {
        var total = Math.Max(0, duration);
        var length = Math.Min(1, total);
        // The start is held so a window of at least one second, or the whole clip when shorter,
        // still fits before the end; reversed Start and End are swapped first.
        var start = Math.Clamp(Math.Min(segment.Start, segment.End), 0, Math.Max(0, total - length));
        // For example, with a 10 s clip, a window from 9.8 to 9.9 becomes 9 to 10.
        var end = Math.Clamp(Math.Max(segment.End, start + length), start + length, total);
        // Non-finite zooms default to 2×; others are held between 1× and 5×.
        var zoom = double.IsFinite(segment.Zoom) ? Math.Clamp(segment.Zoom, MinZoom, 5) : 2;
        var bounded = segment with { Start = start, End = end, Zoom = zoom };
        var inEnd = bounded.InEnd;
        // OutStart never precedes InEnd, so the clamp range for the later points cannot invert in
        // a short window.
        var outStart = Math.Max(inEnd, bounded.OutStartFor(total));
        List<PanPoint> points = segment.Points.Count != 0
            ? segment.Points.OrderBy(point => point.Time).ToList()
            : [new PanPoint(start, 0.5, 0.5)];
        // The first point is pinned to the window start because TimeAt treats it as reached when
        // the zoom-in ends.
        List<PanPoint> normalized = [ClampCenter(points[0] with { Time = start }, zoom)];
        foreach (var point in points.Skip(1))
        {
            // Later points stay between the transitions, so no pan is scheduled during a zoom-in
            // or zoom-out.
            normalized.Add(ClampCenter(point with { Time = Math.Clamp(point.Time, inEnd, outStart) }, zoom));
        }

        return bounded with { Points = normalized };
    }

    /// <summary>
    /// Keyframes for all windows in time order, or null when there are none.
    /// </summary>
    public static ZoomTrack? BuildKeyframes(IReadOnlyList<ZoomSegment> segments, double duration)
    {
        if (segments.Count == 0)
        {
            return null;
        }

        var keyframes = new List<ZoomKeyframe>();
        foreach (var segment in segments.OrderBy(segment => segment.Start))
        {
            // Zoom is clamped again because the segments here may not have been normalized.
            var zoom = Math.Clamp(segment.Zoom, MinZoom, 5);
            IReadOnlyList<PanPoint> points = segment.Points.Count != 0
                ? segment.Points
                : new SingleItemList<PanPoint>(new PanPoint(segment.Start, 0.5, 0.5));
            // A window that opens at time zero starts already zoomed, with no ramp up from 1×.
            if (segment.StartsZoomed)
            {
                AddKeyframe(segment.Start, zoom, points[0]);
            }
            else
            {
                AddKeyframe(segment.Start, MinZoom, points[0]);
                AddKeyframe(segment.InEnd, zoom, points[0]);
            }

            var previous = segment.InEnd;
            for (int index = 1; index < points.Count; index++)
            {
                if (!segment.Glide)
                {
                    // Without glide the view holds the previous centre until one transition before
                    // the next point, and at least MinGap after the previous move.
                    AddKeyframe(Math.Max(previous + MinGap, points[index].Time - InTransitionTime), zoom, points[index - 1]);
                }
                AddKeyframe(points[index].Time, zoom, points[index]);
                previous = points[index].Time;
            }

            // A window that reaches the clip's end stays zoomed to the end, with no zoom-out.
            if (segment.CoversTime(duration))
            {
                AddKeyframe(segment.End, zoom, points[points.Count - 1]);
            }
            else
            {
                AddKeyframe(segment.OutStartFor(duration), zoom, points[points.Count - 1]);
                AddKeyframe(segment.End, MinZoom, points[points.Count - 1]);
            }
        }

        return new ZoomTrack(keyframes, true);

        void AddKeyframe(double time, double zoom, PanPoint point)
        {
            time = Math.Clamp(time, 0, duration);
            // Each keyframe is pushed at least 1 ms past the last one, so times strictly increase
            // even where windows overlap or clamping makes them equal.
            if (keyframes.Count > 0 && time <= keyframes[keyframes.Count - 1].Time + 0.001)
            {
                time = keyframes[keyframes.Count - 1].Time + 0.001;
            }
            keyframes.Add(ZoomTrack.ClampZoom(new ZoomKeyframe(time, zoom, point.X, point.Y)));
        }
    }

    private static PanPoint ClampCenter(PanPoint point, double zoom)
    {
        var keyframe = ZoomTrack.ClampZoom(new ZoomKeyframe(point.Time, zoom, point.X, point.Y));
        return point with { X = keyframe.CenterX, Y = keyframe.CenterY };
    }
}
