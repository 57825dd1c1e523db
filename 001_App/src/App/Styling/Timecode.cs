/*
 * Turns times in seconds into option token lists for trimming segments, and builds frame-counted
 * spans from loose start, end and length values. Times are written with the invariant culture
 * through one of two Format overloads: a double format string for seconds, or a
 * whole-seconds-and-remainder layout for microsecond counts. CreateSegment and BuildRangeTokens
 * fill token lists, and FrameSpan.Create snaps its start onto a FrameAlignment grid before it
 * counts frames.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Strings;
using SegmentSpec = App.Styling.TrimRequest;
namespace App.Styling;

public static class Timecode
{
    public const double OffsetStep = 0.13043478260869565;
    public const double DefaultDuration = 15;
    public const double One = 1;
    /// <summary>
    /// Added by ApplyOffset after any shift, so the result is a little past the requested position.
    /// </summary>
    private const double SafetyMargin = 0.001;
    private const double MinimumWindow = 20;
    private const double WindowPadding = 5;
    /// <summary>
    /// Null gives false. Parts are not trimmed, so " x" does not match "x".
    /// </summary>
    public static bool HasMarker(string value)
    {
        var parts = value?.Split(',');
        return parts != null && (parts.Contains(StringTable.StringEntry2155()) || parts.Contains(StringTable.StringEntry2156()));
    }
    /// <summary>
    /// Negative sums clamp to 0, so ApplyOffset(-1, false) gives 0.
    /// </summary>
    public static double ApplyOffset(double position, bool shifted) => global::System.Math.Max(0, position + (shifted ? OffsetStep : 0) + SafetyMargin);
    /// <summary>
    /// Binary search for the last key at or below time, with a 1e-06 tolerance, so keys must be
    /// sorted ascending. With keys [0, 10, 20] and time 12 the match is 10, giving 12 - 10 + 1 = 3.
    /// With no key at or below time it returns time, and with null or no keys it returns 15.
    /// </summary>
    public static double ElapsedSinceKey(IReadOnlyList<double> keys, double time)
    {
        if (keys == null || keys.Count <= 0) return DefaultDuration;
        int low = 0, high = keys.Count - 1, found = -1;
        while (low <= high)
        { int mid = (low + high) / 2; if (keys[mid] <= time + 1e-06) { found = mid; low = mid + 1; } else high = mid - 1; }
        if (found >= 0) return time - keys[found] + 1;
        return time;
    }
    public static SegmentSpec CreateSegment(double position, double? end, double lead = 0, double minimumLead = 0, bool padded = false, double extra = 0)
    {
        double tail = global::System.Math.Max(0, extra);
        // A start at or before zero needs no seek, so only the end token is written.
        if (position <= 0) { if (end is > 0) return new SegmentSpec([StringTable.StringEntry2131(), Format(end.Value + tail)]); return SegmentSpec.Whole; }
        double seek = global::System.Math.Max(0, position - global::System.Math.Max(0, lead));
        // A seek point between 0 and minimumLead is dropped to 0.
        if (seek > 0 && seek < minimumLead) seek = 0;
        // Reached when lead is zero or negative, so the segment starts at position with no
        // pre-roll.
        if (seek >= position) { if (end is { } later && later > position) return new SegmentSpec([StringTable.StringEntry2130(), Format(position), StringTable.StringEntry2131(), Format(later + tail)]); return new SegmentSpec([StringTable.StringEntry2130(), Format(position)]); }
        // With padding the window is position - seek + 5, never under 20.
        var tokens = new List<string>(); if (padded) tokens.AddRange([StringTable.StringEntry2157(), Format(global::System.Math.Max(MinimumWindow, position - seek + WindowPadding))]);
        // Example: position 30, lead 5, end 40 and no extra give seek 25, then the 2133 token -5
        // and the 2132 token 10. The 2133 token is always negative because seek < position here.
        if (seek > 0) tokens.AddRange([StringTable.StringEntry2130(), Format(seek)]); tokens.AddRange([StringTable.StringEntry2133(), Format(-(position - seek))]);
        // With no seek, the 2132 token takes end itself rather than the remaining length.
        double? remaining = end is { } stop && stop > position ? stop - position : null; if (remaining is { } rest) tokens.AddRange([StringTable.StringEntry2132(), Format((seek > 0 ? rest : end!.Value) + tail)]);
        return new SegmentSpec(tokens, true, seek <= 0, remaining);
    }
    public static IReadOnlyList<string>? BuildRangeTokens(double start, double end, double limit, double minimum, bool padded)
    {
        // Microseconds are rounded before the minimum check, so a null return still evaluates
        // them.
        var startMicros = (global::System.Int64)global::System.Math.Round(start * 1e6); var endMicros = (global::System.Int64)global::System.Math.Round(end * 1e6);
        if (end <= 0 || end < minimum) return null;
        var tokens = new List<string>(); if (padded) tokens.AddRange([StringTable.StringEntry2157(), Format(global::System.Math.Max(MinimumWindow, WindowPadding))]);
        tokens.AddRange([StringTable.StringEntry2130(), Format(endMicros), StringTable.StringEntry2133(), Format(endMicros - startMicros), StringTable.StringEntry2132(), Format(limit)]); return tokens;
    }
    private static string Format(global::System.Int64 micros)
    {
        var sign = micros < 0 ? StringTable.StringEntry246() : "";
        var culture = CultureInfo.InvariantCulture;
        var provider = culture;
        var handler = new global::System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(1, 2, culture);
        handler.AppendFormatted(global::System.Math.Abs(micros) / 1000000);
        handler.AppendLiteral(StringTable.StringEntry396());
        handler.AppendFormatted(global::System.Math.Abs(micros) % 1000000, StringTable.StringEntry2024());
        return sign + global::System.String.Create(provider, ref handler);
    }
    /// <summary>
    /// Format string comes from the string table, always with invariant culture.
    /// </summary>
    private static string Format(double seconds) => seconds.ToString(StringTable.StringEntry2126(), CultureInfo.InvariantCulture);
}

/// <summary>
/// A start time in seconds plus a frame count at a given rate. The count may be null when no end is
/// known.
/// </summary>
public sealed record FrameSpan(double Start, global::System.Int64? Frames, double Rate)
{
    public double? Seconds
    {
        get
        {
            global::System.Nullable<double> frames = Frames; double rate = Rate;
            // No frame count means no duration, so SumSeconds counts it as 0.
            if (frames is null) return null;
            return frames.GetValueOrDefault() / rate;
        }
    }
    /// <summary>
    /// Example: start 1, offset 0.1, rate 25 aligns to 1 + round(2.5)/25 = 1.12. Duration 2 gives
    /// end 3, so frames are round(1.88 × 25) = 47. Ends are chosen in this order: explicitEnd, then
    /// start + duration, then absolute end. A limit only shortens that end. Any span with an end
    /// gets at least one frame.
    /// </summary>
    public static FrameSpan Create(double? start, double? duration, double? end, double rate, double? explicitEnd = null, double? offset = null, double? limit = null)
    {
        var from = start is { } x && double.IsFinite(x) ? global::System.Math.Max(0, x) : 0.0;
        var shift = offset is { } o && o > 0 && double.IsFinite(o) ? o : 0.0;
        var first = FrameAlignment.TryCreate(from, rate) is { } alignment ? global::System.Math.Max(0, alignment.Align(shift)) : from + shift;
        double? last = explicitEnd is { } given && given > from && double.IsFinite(given) ? given :
                 duration is { } length && length > 0 && double.IsFinite(length) ? from + length :
                 end is { } absolute && absolute > 0 && double.IsFinite(absolute) ? absolute : null;
        if (limit is { } cap && double.IsFinite(cap) && cap > first && (last is null || cap < last.Value)) last = cap;
        var frames = last is { } stop && stop > first && rate > 0 ? (global::System.Int64?)global::System.Math.Max(1L, (global::System.Int64)global::System.Math.Round((stop - first) * rate)) : null;
        return new FrameSpan(first, frames, rate);
    }
    public static double SumSeconds(IEnumerable<FrameSpan> spans) => spans.Sum(span => span.Seconds ?? 0);
    /// <summary>
    /// The second tuple element is used as a length in seconds. A missing start continues from the
    /// previous end, and a bad length falls back to one frame (1/rate). With rate 25, (2, null)
    /// ends at 2.04, then (null, 0.5) ends at 2.54. It returns null if no element ever gets a
    /// start.
    /// </summary>
    public static double? MaxEndTime(IEnumerable<(double? Start, double? Rate)> frames, double rate)
    {
        double? latest = null, previousEnd = null;
        var fallback = rate > 0 ? 1 / rate : 0;
        foreach (var (start, length) in frames)
        {
            var current = start is { } given && double.IsFinite(given) ? given : previousEnd;
            if (current is { } at) { double step = length is { } size && size > 0 && double.IsFinite(size) ? size : fallback; previousEnd = at + step; latest = global::System.Math.Max(latest ?? double.MinValue, at + step); }
        }
        return latest;
    }
}

/// <summary>The frame grid of a stream that starts at <paramref name="Origin"/> seconds and runs at <paramref name="Rate"/> frames a second.</summary>
public readonly record struct FrameAlignment(double Origin, double Rate)
{
    /// <summary>Null when the origin or the rate can't anchor a grid.</summary>
    public static FrameAlignment? TryCreate(double origin, double rate) =>
        double.IsFinite(origin) && double.IsFinite(rate) && rate > 0 ? new FrameAlignment(origin, rate) : null;

    /// <summary>The time <paramref name="offset"/> seconds after the origin, moved to the nearest frame; halves round away from zero.</summary>
    public double Align(double offset) => Origin + Math.Round(offset * Rate, MidpointRounding.AwayFromZero) / Rate;
}
