/*
 * Spreads raw label start times into non-overlapping windows inside a file's time range, and maps
 * some Rank values to fixed offsets.
 */
namespace App.ModelFit;

public static class LabelSpacing
{
    public const double LabelGap = 0.2;
    public const double MaxShift = 1.0;

    public static double GetPenalty(Rank rank)
    {
        return rank switch
        {
            Rank.Option9 => -0.020,
            Rank.Option10 => 0.060,
            Rank.Option6 => 0.060,
            Rank.Option4 => 0.080,
            _ => 0.0,
        };
    }

    /// <summary>
    /// Null means fewer than two starts, a reversed file range, or a negative or non-finite start.
    /// </summary>
    public static (double[] Starts, double[] Ends)? SpreadPositions(
        IReadOnlyList<double> rawStarts,
        double fileStartSeconds,
        double fileEndSeconds,
        double? finalCueEndSeconds = null)
    {
        int count = rawStarts.Count;
        if (count < 2 || fileEndSeconds < fileStartSeconds ||
            rawStarts.Any(static raw => !double.IsFinite(raw) || raw < 0.0))
        {
            return null;
        }

        double[] starts = new double[count];
        for (int index = 0; index < count; index++)
        {
            // Raising each start to at least the previous one keeps the sequence non-decreasing.
            double raw = index == 0 ? rawStarts[0] : Math.Max(rawStarts[index], starts[index - 1]);
            starts[index] = Math.Clamp(raw, fileStartSeconds, fileEndSeconds);
        }

        double[] effectiveStarts = new double[count];
        double[] ends = new double[count];
        effectiveStarts[0] = Math.Max(fileStartSeconds, starts[0] - LabelGap);
        for (int index = 1; index < count; index++)
        {
            double previousStart = starts[index - 1];
            double nextStart = starts[index];
            // Starts 0.4 or less apart share their midpoint as a boundary: 1.0 and 1.3 meet at
            // 1.15, while 1.0 and 2.0 give an end of 1.2 and a next start of 1.8.
            if (nextStart - previousStart <= LabelGap * 2.0)
            {
                ends[index - 1] = effectiveStarts[index] = (previousStart + nextStart) / 2.0;
            }
            else
            {
                ends[index - 1] = previousStart + LabelGap;
                effectiveStarts[index] = nextStart - LabelGap;
            }
        }

        double lastStart = starts[^1];
        double estimatedEnd = lastStart + LabelGap;
        // The last window gets 0.2 seconds, stretched toward a later final cue end but capped at
        // 1.0 past its start: a start of 5.0 with a cue end of 7.0 ends at 6.0.
        if (finalCueEndSeconds is { } finalEnd &&
            double.IsFinite(finalEnd) && finalEnd > estimatedEnd)
        {
            estimatedEnd = Math.Min(finalEnd, lastStart + MaxShift);
        }

        ends[^1] = Math.Min(fileEndSeconds, estimatedEnd);
        return (effectiveStarts, ends);
    }
}
