/*
 * Turns silence intervals parsed from ffmpeg silencedetect stderr into the segments to keep, then
 * writes those segments as text expressions. ParseSilences pairs start and end lines;
 * FindNonSilence pads and merges the silences inside a window and returns the gaps between them.
 * FormatRanges and FormatKeptTimeline shift and merge the kept segments through ShiftAndMerge,
 * then build a balanced nested expression through JoinBalanced, with the text pieces supplied by
 * StringTable.
 */
using System.Globalization;
using System.Text;
using App.Strings;

namespace App.Layout;

/// <summary>
/// 音频安全剪刀：把 ffmpeg silencedetect 的静默区间变成"剪后保留的段"。
///
/// 剂量：静默短于 0.4s 不剪；静默两端各轻修 0.15s，确保保留段不贴静默零样本磕头；
/// 修剪后不足 0.05s 的静默或保留段丢弃。
/// </summary>
public static partial class SilenceTools
{
    /// <summary>静默段头尾各让出的修剪量。</summary>
    public const double EdgePadding = 0.15;

    /// <summary>静默短于此时长直接跳过。</summary>
    public const double SpanThreshold = 0.4;

    /// <summary>短于此值的静默或保留段丢弃。</summary>
    private const double MergeGap = 0.05;

    /// <summary>
    /// Accepts an optional minus sign and an optional fraction, such as "silence_start: 12.5" or
    /// "silence_start: -0.01".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"silence_start:\s*(?<value>-?\d+(?:\.\d+)?)", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ParseStart();

    [System.Text.RegularExpressions.GeneratedRegex(@"silence_end:\s*(?<value>-?\d+(?:\.\d+)?)", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex ParseEnd();

    /// <summary>从 ffmpeg stderr 输出里解析静默区间。</summary>
    public static IReadOnlyList<Segment> ParseSilences(string stderr,
        double? trailingSilenceEnd)
    {
        var silences = new List<Segment>();
        // A start waits here until an end line arrives; a second start before any end replaces the
        // first.
        double? pendingStart = null;

        foreach (string line in stderr.Split('\n'))
        {
            var startMatch = ParseStart().Match(line);
            if (startMatch is { Success: true })
            {
                // Negative starts are clamped to 0, so -0.01 becomes 0.
                pendingStart = Math.Max(0, ParseValue(startMatch));
                continue;
            }

            var endMatch = ParseEnd().Match(line);
            if (endMatch is { Success: true } && pendingStart is double s)
            {
                double e = ParseValue(endMatch);
                // A pair whose end is not after its start is dropped, but it still clears the
                // pending start.
                if (e > s)
                    silences.Add(new Segment(s, e));
                pendingStart = null;
            }
        }

        // A start still open when the output ends is closed at trailingSilenceEnd, if that is
        // given and later than the start.
        if (pendingStart is double open && trailingSilenceEnd is double total && total > open)
        {
            silences.Add(new Segment(open, total));
        }

        return silences;
    }

    /// <summary>从静默区间计算出剪后应保留的片段。</summary>
    public static IReadOnlyList<Segment> FindNonSilence(
        IReadOnlyList<Segment> silences, Segment window,
        double minSegment)
    {
        // A zero-length or reversed window yields no segments.
        if (window.Length <= 0) return [];

        var candidates = new List<Segment>();
        // Sorting by start lets each candidate merge only with the one before it.
        foreach (var r in silences.OrderBy(r => r.Start))
        {
            // Silences shorter than minSegment stay in the kept audio.
            if (r.Length < minSegment) continue;
            double cStart = Math.Max(r.Start, window.Start);
            double cEnd = Math.Min(r.End, window.End);
            if (cEnd <= cStart) continue;
            // Padding applies only on sides that lie inside the window; a silence clipped at a
            // window edge is cut right to that edge. Example: window (0,10) and silence (2,5) give
            // candidate (2.15,4.85), while silence (0,1) gives (0,0.85).
            double trimmedStart = cStart <= window.Start ? window.Start : cStart + EdgePadding;
            double trimmedEnd = cEnd >= window.End ? window.End : cEnd - EdgePadding;
            if (trimmedEnd - trimmedStart < 0.05) continue;

            if (candidates.Count > 0 && trimmedStart <= candidates[^1].End)
                candidates[^1] = new Segment(candidates[^1].Start, Math.Max(candidates[^1].End, trimmedEnd));
            else
                candidates.Add(new Segment(trimmedStart, trimmedEnd));
        }

        // With nothing to cut the whole window is kept.
        if (candidates.Count == 0) return [window];

        // Kept segments are the gaps between candidates, and gaps shorter than MergeGap are
        // dropped. With window (0,10) and candidate (2.15,4.85), the result is (0,2.15) and
        // (4.85,10).
        var segments = new List<Segment>();
        double cursor = window.Start;
        foreach (var part in candidates)
        {
            if (part.Start - cursor >= MergeGap) segments.Add(new Segment(cursor, part.Start));
            cursor = Math.Max(cursor, part.End);
        }
        if (window.End - cursor >= MergeGap) segments.Add(new Segment(cursor, window.End));
        return segments;
    }

    /// <summary>
    /// 计算保留片段的总时长。
    /// </summary>
    public static double TotalDuration(IReadOnlyList<Segment> segments)
        => segments.Sum(s => s.Length);

    /// <summary>
    /// 把偏移后的区间写成按起点二分嵌套的表达式。
    /// <paramref name="omitLastEnd"/>=true 时最后一段不写终点。
    /// </summary>
    public static string FormatRanges(IReadOnlyList<Segment> segments, double offset, bool omitLastEnd = false)
    {
        // Each label is a range start; JoinBalanced branches on these labels to pick the text for
        // an index.
        var ranges = ShiftAndMerge(segments, offset);
        var labels = ranges.Select(r => Format(r.Start)).ToList();
        return JoinBalanced(StringTable.RangeVariable(), labels, i =>
            omitLastEnd && i == ranges.Count - 1
                ? StringTable.Text4126() + labels[i] + StringTable.RangeClose()
                : StringTable.Text4126() + labels[i] + StringTable.Text4127() + Format(ranges[i].End) + StringTable.RangeClose());
    }

    /// <summary>
    /// 把偏移后的区间写成剪后时间线的表达式，每段附带此前累计剪掉的时长。
    /// </summary>
    public static string FormatKeptTimeline(IReadOnlyList<Segment> segments, double offset, bool alternate = false)
    {
        var ranges = ShiftAndMerge(segments, offset);
        // cumulative[i] is the time before ranges[i] that lies outside every earlier range.
        // Example: ranges (1,3) and (5,8) give 1, then 1+2=3.
        var cumulative = new double[ranges.Count];
        double previousEnd = 0;
        for (int i = 0; i < ranges.Count; i++)
        {
            cumulative[i] = (i > 0 ? cumulative[i - 1] : 0) + ranges[i].Start - previousEnd;
            previousEnd = ranges[i].End;
        }

        // Merged ranges are separated by positive gaps, so a non-positive last value means a
        // single range starting at 0, and nothing was cut.
        if (ranges.Count == 0 || cumulative[^1] <= 0)
            return StringTable.EmptyTimeline();

        var labels = ranges.Select(r => Format(r.Start)).ToList();
        string body = JoinBalanced(StringTable.TimelineVariable(), labels, i =>
        {
            string text = i != ranges.Count - 1
                ? StringTable.Text4128() + labels[i] + StringTable.TimelineRangeSeparator() + Format(ranges[i].End) + StringTable.RangeClose()
                : StringTable.Text4129() + labels[i] + StringTable.RangeClose();
            // A range with nothing cut before it gets no cumulative suffix.
            if (!(cumulative[i] > 0))
                return text;
            return text + StringTable.StringEntry246() + Format(cumulative[i]);
        });

        if (!alternate)
            return StringTable.TimelinePrefix() + body + StringTable.TimelineSuffix();
        return StringTable.AltTimelinePrefix() + body + StringTable.AltTimelineSuffix();
    }

    internal static string JoinBalanced(string variable, IReadOnlyList<string> labels, Func<int, string> item)
    {
        // AppendBalanced needs at least one label, so an empty list returns a fixed string here.
        if (labels.Count == 0)
            return StringTable.StringEntry2();

        var sb = new StringBuilder();
        AppendBalanced(sb, variable, labels, item, 0, labels.Count);
        return sb.ToString();
    }

    private static void AppendBalanced(StringBuilder sb, string variable, IReadOnlyList<string> labels,
        Func<int, string> item, int low, int high)
    {
        // A span of one index emits that item's text with no branch.
        if (high - low == 1)
        {
            sb.Append(item(low));
            return;
        }

        // Splits at the middle label and branches on it, with [low,mid) on the left and [mid,high)
        // on the right. Four labels split at index 2; three labels split at 1, then the right half
        // splits at 2. Nesting depth therefore grows only logarithmically.
        int mid = low + (high - low) / 2;
        sb.Append(StringTable.BranchOpen()).Append(variable).Append(',').Append(labels[mid]).Append(StringTable.BranchSeparator());
        AppendBalanced(sb, variable, labels, item, low, mid);
        sb.Append(',');
        AppendBalanced(sb, variable, labels, item, mid, high);
        sb.Append(')');
    }

    private static List<Segment> ShiftAndMerge(IReadOnlyList<Segment> segments, double offset)
    {
        var result = new List<Segment>();
        foreach (var s in segments.OrderBy(s => s.Start))
        {
            // Segments ending at or before the offset collapse to empty and are skipped. Example:
            // offset 2 maps (1,3) to (0,1) and drops (1,2).
            double start = Math.Max(0, s.Start - offset);
            double end = Math.Max(0, s.End - offset);
            if (end <= start) continue;

            // Overlapping or touching segments merge, so the result is sorted and separated by
            // positive gaps.
            if (result.Count > 0 && start <= result[^1].End)
                result[^1] = new Segment(result[^1].Start, Math.Max(result[^1].End, end));
            else
                result.Add(new Segment(start, end));
        }
        return result;
    }

    private static double ParseValue(System.Text.RegularExpressions.Match match)
        => double.Parse(match.Groups[StringTable.StringEntry3()].Value, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>
    /// Negatives print as 0, and the invariant culture keeps a dot as the decimal separator.
    /// </summary>
    private static string Format(double value)
        => Math.Max(0, value).ToString(StringTable.SecondsFormat(), CultureInfo.InvariantCulture);
}
