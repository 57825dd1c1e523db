/*
 * Converts a list of time ranges to keep into sample positions at 48 kHz, then into filter
 * argument strings whose fixed text comes from StringTable. ComputeSegments shifts the ranges back
 * by offset, merges overlaps, rounds them to samples, and records where each segment starts in the
 * output. ComputeFrames picks a frame size from the smallest gap between segments and gives each
 * segment a start frame plus a placement that ends on a BlockSize boundary. BuildFilterArgs joins
 * per-segment trims and shifts with SilenceTools.JoinBalanced twice: once at the chosen frame size
 * and once at BlockSize.
 */
namespace App.Layout;

using App.ModelFit;
using App.Strings;
public static class FilterBuilder
{
    public const int SampleRate = 48_000;
    public const int BlockSize = 1_024;
    private const int MinFrame = 48;
    private const string StrictResampleOptions = "min_comp=0.00001:min_hard_comp=0.00001";
    private const string AsyncResampleOptions = "async=1:min_hard_comp=0.001";
    public static IReadOnlyList<string> BuildFilterArgs(
        IReadOnlyList<App.Layout.Segment>? keep,
        double offset)
    {
        // No ranges gives an empty list. Ranges that all vanish after the offset give a single
        // item instead.
        if (keep is null or { Count: <= 0 })
        {
            return [];
        }

        IReadOnlyList<Segment> segments = ComputeSegments(keep, offset);
        if (segments.Count == 0)
        {
            return new SingleItemList<string>(StringTable.ym());
        }

        SegmentMap frames = ComputeFrames(segments);
        List<string> frameLabels =
        frames.FirstFrame.Select(FormatNumber).ToList();
        // Each frame-stage trim runs from the segment's first frame to its end. Each shift moves
        // the segment from Start to its block-aligned place.
        string frameTrims = SilenceTools.JoinBalanced(
        StringTable.yN(),
        frameLabels,
        index => $"{StringTable.Text4136()}{frameLabels[index]}{StringTable.Text4137()}{FormatNumber(segments[index].End)}{StringTable.EM()}");
        string frameShifts = SilenceTools.JoinBalanced(
        StringTable.yK(),
        frameLabels,
        index => StringTable.yK() + FormatOffset(frames.Place[index] - segments[index].Start));
        List<string> blockLabels =
        frames.FirstBlock.Select(FormatNumber).ToList();
        // The block-stage trim runs from the first block to place + length. Its shift then moves
        // each segment from its place to its final Output position.
        string blockTrims = SilenceTools.JoinBalanced(
        StringTable.yN(),
        blockLabels,
        index => $"{StringTable.Text4136()}{blockLabels[index]}{StringTable.Text4137()}{FormatNumber(frames.Place[index] + segments[index].Length)}{StringTable.EM()}");
        string blockShifts = SilenceTools.JoinBalanced(
        StringTable.yK(),
        blockLabels,
        index => StringTable.yK() + FormatOffset(segments[index].Output - frames.Place[index]));
        return new ArrayItemList<string>(new[]
        {
            StringTable.yn() + 48_000 + StringTable.Hb() + StringTable.yO(),
            StringTable.yo() + frames.Frame + StringTable.yP(),
            StringTable.yp() + frameTrims + StringTable.OM(),
            StringTable.yQ() + frameShifts + StringTable.OM(),
            StringTable.yq(),
            StringTable.yo() + 1_024 + StringTable.yP(),
            StringTable.yp() + blockTrims + StringTable.OM(),
            StringTable.yQ() + blockShifts + StringTable.OM(),
            StringTable.yq()
        });
    }
    public static IReadOnlyList<Segment> ComputeSegments(
        IReadOnlyList<App.Layout.Segment> ranges,
        double offset)
    {
        List<App.Layout.Segment> merged =
        new();
        // Ranges are sorted by start, moved back by offset, and clamped at zero, and empty results
        // are dropped. Ranges that overlap or touch merge. For example, offset 1 turns 0.5–2 and
        // 1.8–3 into 0–1 and 0.8–2, which merge into 0–2.
        foreach (App.Layout.Segment range in ranges.OrderBy(item => item.Start))
        {
            double start =
            Math.Max(
            0,
            range.Start - offset);
            double end =
            Math.Max(
            0,
            range.End - offset);
            if (end <= start)
            {
                continue;
            }

            if (
            merged.Count > 0 &&
            start <= merged[^1].End)
            {
                merged[^1] = merged[^1] with
                {
                    End =
                    Math.Max(
                    merged[^1].End,
                    end)
                };
                continue;
            }

            merged.Add(
            new App.Layout.Segment(
            start,
            end));
        }

        List<Segment> segments = new();
        double elapsed = 0;
        foreach (App.Layout.Segment range in merged)
        {
            long start = ToSamples(range.Start);
            long end = ToSamples(range.End);
            // Output is the elapsed kept time in samples plus the rounding gap between the
            // ceiling'd start and the exact start. A start of exactly 0.5 s gives 24,000 − 24,000
            // = 0 extra. elapsed advances even when the segment is skipped below.
            long output = (long)Math.Round(elapsed * 48_000 + start - range.Start * 48_000, MidpointRounding.AwayFromZero);
            elapsed += range.Length;
            if (end <= start)
            {
                continue;
            }

            segments.Add(new Segment(
            start,
            end,
            output));
        }

        // Each End is cut back so it reaches neither the next Start nor the point where the next
        // segment's output begins, but at least one sample is always kept.
        for (int index = 0; index < segments.Count - 1; index++)
        {
            long limit =
            Math.Min(
            segments[index + 1].Start,
            segments[index].Start +
            segments[index + 1].Output - segments[index].Output);
            segments[index] = segments[index] with { End = Math.Max(segments[index].Start + 1, limit) };
        }

        return segments;
    }

    public static SegmentMap ComputeFrames(IReadOnlyList<Segment> segments)
    {
        // Frame is the smallest gap between neighbouring segments, clamped to 48–1,024. Gaps of
        // 300 and 5,000 give 300, a gap of 10 gives 48, and one segment gives 1,024.
        int frame =
        (int)Math.Clamp(
        Enumerable.Range(1, Math.Max(0, segments.Count - 1)).Select(index => segments[index].Start - segments[index - 1].End).DefaultIfEmpty(BlockSize).Min(),
        MinFrame,
        BlockSize);
        long[] firstFrames = new long[segments.Count];
        long[] places = new long[segments.Count];
        long[] firstBlocks = new long[segments.Count];
        long cursor = 0;
        for (int index = 0; index < segments.Count; index++)
        {
            Segment segment =
            segments[index];
            // The first frame starts frame − 1 samples before the segment, but never before the
            // previous segment's end.
            firstFrames[index] =
            index == 0
            ? segment.Start - frame + 1
            : Math.Max(
            segment.Start - frame + 1,
            segments[index - 1].End);
            // Rounds the cursor plus two frames plus the length up to a block multiple, so each
            // placed segment ends on a block boundary. For example, cursor 0, frame 300 and length
            // 1,000 round 2,623 down to end 2,048, giving place 1,048 and first block 1,024.
            long end =
            (cursor + 2L * frame + segment.Length + BlockSize - 1) /
            BlockSize *
            BlockSize;
            places[index] =
            end - segment.Length;
            firstBlocks[index] =
            places[index] /
            BlockSize * BlockSize;
            cursor = end;
        }

        return new(
        frame,
        firstFrames,
        places,
        firstBlocks);
    }
    /// <summary>
    /// The tiny subtraction keeps exact values from rounding up, so 1.0 s gives 48,000 samples
    /// rather than 48,001.
    /// </summary>
    private static long ToSamples(double seconds) =>
    (long)Math.Ceiling(Math.Max(0, seconds) * 48_000 - 0.000001);

    private static string FormatNumber(long value) =>
    value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Zero gives an empty string. Negative values print as is, and positive ones get the
    /// StringTable.NG() prefix.
    /// </summary>
    private static string FormatOffset(long value) =>
    value <= 0
    ? value < 0
    ? FormatNumber(value)
    : string.Empty
    : StringTable.NG() + FormatNumber(
    value);
    public readonly record struct Segment(
    long Start,
    long End,
    long Output)
    {
        public long Length => End - Start;
    }
    /// <summary>
    /// The three arrays run parallel to the segment list, one entry per segment.
    /// </summary>
    public sealed record SegmentMap(
    int Frame,
    long[] FirstFrame,
    long[] Place,
    long[] FirstBlock);
}
