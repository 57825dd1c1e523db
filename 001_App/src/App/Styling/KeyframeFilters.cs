/*
 * Turns a list of Keyframe values into sampled values and into text expressions that follow the
 * same piecewise-linear curve over time. Every path runs through Normalize first, so duplicate
 * times, ordering and the key limit are handled in one place. Sample computes a value directly,
 * while BuildInterpolation emits equivalent nested conditional text. BuildZoomFilter and
 * BuildFilterScripts embed that text between string-table fragments, and Fmt renders each number
 * in the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.ModelFit;
using StringTable = ResourceRoot.StringTable;

namespace App.Styling;

/// <summary>
/// キーフレームの補間と、それを使うズーム・不透明度フィルタ文字列の組み立て。
/// </summary>
public static class KeyframeFilters
{
    public const double MinScale = 0.05;
    public const double MaxScale = 4d;
    /// <summary>
    /// Caps the keys Normalize keeps; the cut happens after sorting, so the earliest 40 times
    /// survive and later ones are dropped.
    /// </summary>
    public const int MaxKeyframes = 40;

    /// <summary>指定時刻のキーフレームを線形補間で求める。</summary>
    public static Keyframe Sample(IReadOnlyList<Keyframe> keys, double seconds)
    {
        // Null or empty input yields a neutral key at the requested time: no offset, scale 1,
        // opacity 1.
        if (keys == null || keys.Count <= 0)
        {
            return new Keyframe(seconds, 0d, 0d, 1d, 1d);
        }

        IReadOnlyList<Keyframe> normalized = Normalize(keys);
        // Before the first key its values are held, and the fall-through return holds the last
        // key's values, so the curve never extrapolates.
        if (seconds <= normalized[0].Seconds)
        {
            return normalized[0] with { Seconds = seconds };
        }

        for (int i = 1; i < normalized.Count; i++)
        {
            Keyframe previous = normalized[i - 1];
            Keyframe next = normalized[i];
            if (seconds < next.Seconds)
            {
                // Example: keys at 0 s (Scale 1) and 2 s (Scale 2) sampled at 0.5 s give fraction
                // 0.25 and Scale 1.25; the 1e-09 floor only guards against a zero span.
                double fraction = (seconds - previous.Seconds) / Math.Max(1e-09, next.Seconds - previous.Seconds);
                return new Keyframe(
                    seconds,
                    Lerp(previous.Dx, next.Dx, fraction),
                    Lerp(previous.Dy, next.Dy, fraction),
                    Lerp(previous.Scale, next.Scale, fraction),
                    Lerp(previous.Opacity, next.Opacity, fraction));
            }
        }

        return normalized[normalized.Count - 1] with { Seconds = seconds };
    }

    /// <summary>同時刻（4 桁丸め）は後勝ちにまとめ、時刻順に並べて上限数までに絞る。</summary>
    public static IReadOnlyList<Keyframe> Normalize(IReadOnlyList<Keyframe> keys)
        => keys
            .GroupBy(k => Math.Round(k.Seconds, 4))
            .Select(g => g.Last())
            .OrderBy(k => k.Seconds)
            .Take(MaxKeyframes)
            .ToList();

    public static bool HasKeyframes(IReadOnlyList<Keyframe> keys)
        => keys != null && keys.Count > 0;

    public static bool HasScaleChanges(IReadOnlyList<Keyframe> keys)
    {
        if (keys == null)
        {
            return false;
        }

        // Keys are read as given, without Normalize; a scale counts as changed only beyond 1e-06
        // from 1, so rounding noise is ignored.
        return keys.Any(k => Math.Abs(k.Scale - 1d) > 1e-06);
    }

    public static bool HasOpacityChanges(IReadOnlyList<Keyframe> keys)
    {
        if (keys == null)
        {
            return false;
        }

        return keys.Any(k => Math.Abs(k.Opacity - 1d) > 1e-06);
    }

    /// <summary>キーフレーム間を線形補間する区分式を組み立てる。</summary>
    public static string BuildInterpolation(IReadOnlyList<Keyframe> keys, Func<Keyframe, double> selector, string timeExpression)
    {
        // Keys must be non-null here, because Normalize enumerates them directly.
        IReadOnlyList<Keyframe> normalized = Normalize(keys);
        if (normalized.Count == 0)
        {
            return StringTable.StringEntry2();
        }

        // Built from the last key backwards: it starts as the value that holds after the last key,
        // and each pass wraps it in a conditional for one earlier segment.
        string expression = Fmt(selector(normalized[normalized.Count - 1]));
        for (int i = normalized.Count - 1; i >= 1; i--)
        {
            Keyframe previous = normalized[i - 1];
            Keyframe current = normalized[i];
            double from = selector(previous);
            double to = selector(current);
            double span = Math.Max(1e-09, current.Seconds - previous.Seconds);

            // Equal neighbours (within 1e-12) collapse to a constant; otherwise the segment uses
            // the start value, the change, the time elapsed since the previous key and the span,
            // the same terms Sample passes to Lerp.
            string segment = Math.Abs(to - from) < 1e-12
                ? Fmt(from)
                : Fmt(from) + StringTable.StringEntry1392() + Fmt(to - from) + StringTable.StringEntry2219()
                  + timeExpression + StringTable.StringEntry246() + Fmt(previous.Seconds)
                  + StringTable.StringEntry1390() + Fmt(span);

            // The current key time is the threshold: earlier times take this segment, later ones
            // fall through to the tail already built.
            expression = StringTable.StringEntry2220() + timeExpression + StringTable.StringEntry1406()
                + Fmt(current.Seconds) + StringTable.StringEntry2221() + segment
                + StringTable.StringEntry1406() + expression + StringTable.StringEntry440();
        }

        // The outer wrap holds the first value before the first key. Example: keys 0 s→1 and 2 s→2
        // give value 1 before 0 s, the ramp from 1 to 2 over 2 s, then 2.
        return StringTable.StringEntry2220() + timeExpression + StringTable.StringEntry1406()
            + Fmt(normalized[0].Seconds) + StringTable.StringEntry2221() + Fmt(selector(normalized[0]))
            + StringTable.StringEntry1406() + expression + StringTable.StringEntry440();
    }

    /// <summary>キーフレームに沿って拡大・移動するフィルタ文字列を組み立てる。</summary>
    public static string BuildZoomFilter(
        IReadOnlyList<Keyframe> keys,
        int width,
        int height,
        double x,
        double y,
        double timeOffset,
        double scaleFactor = 1d,
        double dxFactor = 0d,
        double dyFactor = 0d)
    {
        // The frame grows by 4 in each dimension and the anchor moves by 2, leaving a margin of 2
        // on every side.
        int paddedWidth = width + 4;
        int paddedHeight = height + 4;
        string timeExpression = StringTable.StringEntry2222() + Fmt(timeOffset) + StringTable.StringEntry440();

        // A scale factor of exactly 1 drops the factor fragment; any other value is placed ahead
        // of the interpolated scale.
        string scaleExpression = scaleFactor != 1d
            ? StringTable.StringEntry2223() + Fmt(scaleFactor) + StringTable.StringEntry2224()
              + BuildInterpolation(keys, k => k.Scale, timeExpression) + StringTable.StringEntry2225()
            : StringTable.StringEntry2223() + BuildInterpolation(keys, k => k.Scale, timeExpression) + StringTable.StringEntry440();

        // With a factor of 0 the Dx (or Dy) keys are ignored and a fixed fragment replaces their
        // interpolation.
        string dxExpression = dxFactor != 0d
            ? StringTable.StringEntry2223() + Fmt(dxFactor) + StringTable.StringEntry2224()
              + BuildInterpolation(keys, k => k.Dx, timeExpression) + StringTable.StringEntry2225()
            : StringTable.StringEntry2();

        string dyExpression = dyFactor != 0d
            ? StringTable.StringEntry2223() + Fmt(dyFactor) + StringTable.StringEntry2224()
              + BuildInterpolation(keys, k => k.Dy, timeExpression) + StringTable.StringEntry2225()
            : StringTable.StringEntry2();

        string xPosition = Fmt(x + 2d);
        string yPosition = Fmt(y + 2d);

        // Four XAt/YAt pairs cover the edge combinations (0,0), (w,0), (0,h) and (w,h) of the
        // padded frame.
        return StringTable.StringEntry2226() + paddedWidth + StringTable.StringEntry731() + paddedHeight
            + StringTable.StringEntry2227() + XAt(0d)
            + StringTable.StringEntry2228() + YAt(0d)
            + StringTable.StringEntry2229() + XAt(paddedWidth)
            + StringTable.StringEntry2230() + YAt(0d)
            + StringTable.StringEntry2231() + XAt(0d)
            + StringTable.StringEntry2232() + YAt(paddedHeight)
            + StringTable.StringEntry2233() + XAt(paddedWidth)
            + StringTable.StringEntry2234() + YAt(paddedHeight)
            + StringTable.StringEntry2235();

        string XAt(double edge)
            => StringTable.StringEntry1480() + xPosition + StringTable.StringEntry1364() + scaleExpression
               + StringTable.StringEntry2224() + Fmt(edge) + StringTable.StringEntry246() + xPosition
               + StringTable.StringEntry2247() + dxExpression + StringTable.StringEntry1480();

        string YAt(double edge)
            => StringTable.StringEntry1480() + yPosition + StringTable.StringEntry1364() + scaleExpression
               + StringTable.StringEntry2224() + Fmt(edge) + StringTable.StringEntry246() + yPosition
               + StringTable.StringEntry2247() + dyExpression + StringTable.StringEntry1480();
    }

    /// <summary>不透明度キーフレームを使うフィルタスクリプト（5 行）を組み立てる。</summary>
    public static IReadOnlyList<string> BuildFilterScripts(
        IReadOnlyList<Keyframe> keys,
        string inputLabel,
        string outputLabel,
        string tag,
        int width,
        int height,
        double startSeconds,
        double durationSeconds)
    {
        // Opacity is interpolated against a fixed time fragment, not the offset time expression
        // that BuildZoomFilter uses.
        string opacityExpression = BuildInterpolation(keys, k => k.Opacity, StringTable.StringEntry1101());
        // The tag links the five scripts; inputLabel enters only the first and outputLabel only
        // the last.
        var scripts = new string[5];

        scripts[0] = StringTable.StringEntry811() + inputLabel + StringTable.StringEntry2236() + tag
            + StringTable.StringEntry2237() + tag + StringTable.StringEntry2041();

        scripts[1] = StringTable.StringEntry811() + tag + StringTable.StringEntry2238() + tag
            + StringTable.StringEntry2239();

        // The window written here is one second longer than durationSeconds.
        scripts[2] = StringTable.StringEntry2240() + Fmt(startSeconds) + StringTable.StringEntry2088()
            + Fmt(durationSeconds + 1d) + StringTable.StringEntry2241() + opacityExpression
            + StringTable.StringEntry2242() + width + StringTable.StringEntry731() + height
            + StringTable.StringEntry811() + tag + StringTable.StringEntry2243();

        scripts[3] = StringTable.StringEntry811() + tag + StringTable.StringEntry1444() + tag
            + StringTable.StringEntry2244() + tag + StringTable.StringEntry2245();

        scripts[4] = StringTable.StringEntry811() + tag + StringTable.StringEntry2237() + tag
            + StringTable.StringEntry2246() + outputLabel + StringTable.StringEntry1408();

        return new ArrayItemList<string>(scripts);
    }

    private static double Lerp(double from, double to, double fraction)
        => from + (to - from) * fraction;

    /// <summary>
    /// The invariant culture keeps the emitted numbers the same whatever the user's locale.
    /// </summary>
    private static string Fmt(double value)
        => value.ToString(StringTable.StringEntry2126(), CultureInfo.InvariantCulture);
}
