using App.Layout;

namespace App.Styling;

/// <summary>
/// Maps the kept parts of a timeline to positions and lengths in the output at a given speed.
/// </summary>
public static class SegmentMath
{
    /// <summary>
    /// Splits the range from start to end into spans: gaps get rate 0, kept parts get rate 1 / speed.
    /// FileStart is the output position at which each span begins.
    /// </summary>
    public static List<SourceSegment> SplitSegments(double start, double end, double fileStart, Segment trim, IReadOnlyList<Segment> keep, double speed)
    {
        ArgumentNullException.ThrowIfNull(keep, nameof(keep));

        List<SourceSegment> result = [];
        double mapped = fileStart;
        // Time before the trim start is never mapped into kept output.
        double cursor = Math.Max(start, trim.Start);

        if (start < trim.Start)
        {
            // The leading untrimmed span is a gap: it adds no output length, so mapped stays at
            // fileStart.
            result.Add(new(start, trim.Start, fileStart, 0));
        }

        foreach (Segment cut in keep)
        {
            // Kept parts are expected in ascending order; a part ending at or before the cursor is
            // skipped, so overlaps are counted once.
            if (cut.End <= cursor || cut.Start >= end)
            {
                continue;
            }

            double keepStart = Math.Max(cut.Start, cursor);
            double keepEnd = Math.Min(cut.End, end);

            if (keepStart > cursor)
            {
                result.Add(new(cursor, keepStart, mapped, 0));
            }

            result.Add(new(keepStart, keepEnd, mapped, 1 / speed));
            // With speed 2, a kept part from 10 to 14 adds 2 output seconds.
            mapped += (keepEnd - keepStart) / speed;
            cursor = keepEnd;
        }

        return result;
    }

    /// <summary>
    /// Measures the output length of the kept parts between start and end. At 2x, 5 kept seconds become 2.5 output seconds.
    /// </summary>
    public static double ComputeKeptLength(double start, double end, Segment trim, IReadOnlyList<Segment> keep, double speed)
    {
        ArgumentNullException.ThrowIfNull(keep, nameof(keep));

        double total = 0;
        double cursor = Math.Max(start, trim.Start);

        foreach (Segment cut in keep)
        {
            // Unlike SplitSegments, the cursor is not advanced, so overlapping kept parts are
            // counted each time.
            double keepStart = Math.Max(cut.Start, cursor);
            double keepEnd = Math.Min(cut.End, end);

            if (keepEnd > keepStart)
            {
                total += keepEnd - keepStart;
            }
        }

        // Speed must be non-zero; zero yields infinity or NaN.
        return total / speed;
    }

    /// <summary>
    /// Consumes up to the given output length going back from end towards start.
    /// Returns the output length left over and the time reached.
    /// </summary>
    public static (double, double) ComputeWindow(double remaining, double end, double start, Segment trim, IReadOnlyList<Segment> keep, double speed)
    {
        ArgumentNullException.ThrowIfNull(keep, nameof(keep));

        if (start >= end)
        {
            return (remaining, end);
        }

        double keptLength = ComputeKeptLength(start, end, trim, keep, speed);
        if (keptLength <= remaining)
        {
            return (remaining - keptLength, start);
        }

        // When the kept parts cannot cover the remainder, the result falls back to start.
        return (0, FindStart(end, remaining, trim, keep, speed).GetValueOrDefault(start));
    }

    /// <summary>
    /// Walks the kept parts backwards from end and returns the time that lies the given output length before it,
    /// or null when the kept parts are too short.
    /// </summary>
    public static double? FindStart(double end, double length, Segment trim, IReadOnlyList<Segment> keep, double speed)
    {
        ArgumentNullException.ThrowIfNull(keep, nameof(keep));

        // Output length is converted to source time: 3 output seconds at 2x consume 6 source
        // seconds.
        double remaining = length * speed;
        if (remaining <= 0)
        {
            return end;
        }

        for (int i = keep.Count - 1; i >= 0; i--)
        {
            double keepStart = Math.Max(keep[i].Start, trim.Start);
            double keepEnd = Math.Min(keep[i].End, end);

            if (keepEnd <= keepStart)
            {
                continue;
            }

            if (remaining <= keepEnd - keepStart)
            {
                // For a kept part 20 to 30 with 4 source seconds remaining, the result is 26.
                return keepEnd - remaining;
            }

            remaining -= keepEnd - keepStart;
        }

        return null;
    }

    /// <summary>
    /// A span of the timeline with the output position at which it begins and its rate.
    /// </summary>
    public readonly record struct SourceSegment(double Start, double End, double FileStart, double Rate);
}
