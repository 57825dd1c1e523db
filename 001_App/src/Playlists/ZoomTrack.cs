/*
 * Models a pan-and-zoom effect as time-stamped keyframes of zoom and a normalized center point.
 * SampleAt interpolates between keyframes, linearly or with smoothstep, and clamps each result;
 * GetViewport turns that sample into a normalized top-left rectangle. ToExpression instead emits
 * an ffmpeg crop filter in which each of zoom, centerX and centerY becomes a nested if/lte
 * expression over keyframe times offset by startTime. Keyframes are re-sorted on every call, so
 * the input order does not matter.
 */
using System.Globalization;
using System.Text;

namespace Playlists;

/// <summary>
/// Ken Burns（运镜 / zoompan）的效果模型：一组随时间变化的关键帧视口定格。
/// </summary>
/// <param name="Keyframes">关键帧；取用时按时间排序。</param>
/// <param name="Smooth">true = 相邻关键帧间做 smoothstep 平滑（起止变速、中段匀速）；false = 线性。</param>
public sealed record ZoomTrack(IReadOnlyList<ZoomKeyframe> Keyframes, bool Smooth = true)
{
    /// <summary>缩放倍数的安全区间。1 = 不放大。</summary>
    public const double MinZoom = 1.0;
    public const double MaxZoom = 5.0;

    public bool IsEmpty => Keyframes.Count == 0;

    /// <summary>把关键帧钳进安全区间：缩放倍数限制在 [<see cref="MinZoom"/>, <see cref="MaxZoom"/>]，
    /// 中心坐标离画面边缘至少半个视口，非有限值回落到默认值。</summary>
    public static ZoomKeyframe ClampZoom(ZoomKeyframe k)
    {
        // A NaN or infinite zoom falls back to 1.
        double zoom = double.IsFinite(k.Zoom) ? Math.Clamp(k.Zoom, MinZoom, MaxZoom) : MinZoom;
        // 窗口宽度取 1/zoom，中心至少离边缘半个窗口。
        double margin = 0.5 / zoom;
        return k with
        {
            Zoom = zoom,
            CenterX = Clamp(k.CenterX, margin),
            CenterY = Clamp(k.CenterY, margin),
        };
    }

    /// <summary>以给定时间为准计算视口参数：线性 / smoothstep 插值 + 钳制。</summary>
    /// <param name="time">时间</param>
    public ZoomKeyframe SampleAt(double time)
    {
        List<ZoomKeyframe> keyframes = SortKeyframe();
        if (keyframes.Count == 0) return new ZoomKeyframe(time, MinZoom, 0.5d, 0.5d);
        // Before the first keyframe, or with only one keyframe, the first keyframe is held; only
        // its time is replaced.
        if (keyframes.Count == 1 || time <= keyframes[0].Time) return ClampZoom(keyframes[0] with { Time = time });
        ZoomKeyframe last = keyframes[^1];
        if (time >= last.Time) return ClampZoom(last with { Time = time });
        
        // The scan stops at Count-2 so that index+1 stays valid, and it ends on the segment whose
        // right keyframe is the first one later than time.
        int index = 0;
        while (index < keyframes.Count - 2 && time >= keyframes[index + 1].Time) index++;
        
        ZoomKeyframe left = keyframes[index];
        ZoomKeyframe right = keyframes[index + 1];
        
        double length = right.Time - left.Time;
        // A zero-length segment (two keyframes with the same time) snaps to the right keyframe.
        double value = length > 0d ? Math.Clamp((time - left.Time) / length, 0d, 1d) : 1d;
        // Smoothstep 3v²−2v³: v=0.25 becomes 0.15625, while v=0.5 stays 0.5.
        if (Smooth) value = value * value * (3d - 2d * value);
        // The clamp is applied after interpolation, so the interpolated center respects the margin
        // of the interpolated zoom.
        return ClampZoom(new ZoomKeyframe(time, left.Zoom + (right.Zoom - left.Zoom) * value, left.CenterX + (right.CenterX - left.CenterX) * value, left.CenterY + (right.CenterY - left.CenterY) * value));
    }

    /// <summary>时间 <paramref name="t"/>（秒）处的裁剪窗口：归一化的左上角坐标与宽高。</summary>
    public (double X, double Y, double Width, double Height) GetViewport(double t)
    {
        ZoomKeyframe k = ClampZoom(SampleAt(t));
        double h = 1d / k.Zoom;
        double w = 1d / k.Zoom;
        // Example: zoom 2 with center (0.5, 0.5) gives (0.25, 0.25, 0.5, 0.5).
        return (k.CenterX - w / 2, k.CenterY - h / 2, w, h);
    }

    public string ToExpression(double startTime, int inputWidth, int inputHeight, double clipDuration)
    {
        string zoom = BuildExpression(startTime, keyframe => keyframe.Zoom);
        string centerX = BuildExpression(startTime, keyframe => keyframe.CenterX);
        string centerY = BuildExpression(startTime, keyframe => keyframe.CenterY);
        // The crop size is the input size divided by zoom, and x/y place the window's center at
        // the fractional center in pixels.
        return FormattableString.Invariant($@"crop=w='iw/{zoom}':h='ih/{zoom}':x='iw*{centerX}-ow/2':y='ih*{centerY}-oh/2'");
    }

    public string BuildExpression(double startTime, Func<ZoomKeyframe, double> selector)
    {
        // Keyframes are clamped here too, so the filter uses the same bounded values that SampleAt
        // would.
        List<ZoomKeyframe> keyframes = SortKeyframe().Select(ClampZoom).ToList();
        if (keyframes.Count == 0) return ToInvariantString(selector(new ZoomKeyframe(0d, MinZoom, 0.5d, 0.5d)));
        if (keyframes.Count == 1) return ToInvariantString(selector(keyframes[0]));

        StringBuilder expression = new StringBuilder();
        LerpCoordinatesInKeyFrames(expression, keyframes, startTime, 0, keyframes.Count - 1, selector);
        return expression.ToString();
    }

    private List<ZoomKeyframe> SortKeyframe() => [.. Keyframes.OrderBy(keyframe => keyframe.Time)];

    private static double Clamp(double value, double limit) => double.IsFinite(value) ? Math.Clamp(value, limit, 1 - limit) : 0.5;
    private static string ToInvariantString(double value)
    {
        var text = value.ToString("0.#########", CultureInfo.InvariantCulture);
        // Up to nine decimals with an invariant dot; negatives are parenthesized so that "a+"
        // followed by a negative becomes "a+(-0.1)" rather than "a+-0.1".
        return value < 0d ? $"({text})" : text;
    }

    private void LerpCoordinatesInKeyFrames(StringBuilder sb, IReadOnlyList<ZoomKeyframe> source, double startTime, int left, int right, Func<ZoomKeyframe, double> coordinate)
    {
        if (right - left == 1)
        {
            ConnectKeyFrame(sb, source[left], source[left + 1], startTime, coordinate);
            return;
        }

        // Binary split, e.g. keyframes 0..4 give if(lte(t,T2),[0..2],[2..4]), keeping the nesting
        // depth logarithmic; times are shifted by startTime because t in the filter is
        // clip-relative.
        var middle = left + (right - left) / 2;
        sb.Append("if(lte(t,");
        sb.Append(ToInvariantString(source[middle].Time - startTime));
        sb.Append("),");
        LerpCoordinatesInKeyFrames(sb, source, startTime, left, middle, coordinate);
        sb.Append(',');
        LerpCoordinatesInKeyFrames(sb, source, startTime, middle, right, coordinate);
        sb.Append(')');
    }

    private void ConnectKeyFrame(StringBuilder sb, ZoomKeyframe left, ZoomKeyframe right, double startTime, Func<ZoomKeyframe, double> coordinate)
    {
        double from = coordinate(left);
        double change = coordinate(right) - from;
        // Flat or zero-length segments emit a constant; a zero-length segment uses the right
        // value, matching SampleAt.
        if (Math.Abs(change) < 1E-06 || right.Time - left.Time <= 0d)
        {
            sb.Append(ToInvariantString(Math.Abs(change) < 1E-06 ? from : coordinate(right)));
            return;
        }

        // Progress through the segment, held to [0,1] so that the ends of the segment hold the
        // keyframe values.
        var text = FormattableString.Invariant($"clip((t-{ToInvariantString(left.Time - startTime)})/{ToInvariantString(right.Time - left.Time)},0,1)");
        sb.Append('(');
        sb.Append(ToInvariantString(from));
        sb.Append('+');
        sb.Append(ToInvariantString(change));
        sb.Append('*');
        if (Smooth)
        {
            // Same 3p²−2p³ smoothstep as SampleAt, so the preview matches the rendered output.
            sb.Append("(3*pow(");
            sb.Append(text);
            sb.Append(",2)-2*pow(");
            sb.Append(text);
            sb.Append(",3))");
        }
        else sb.Append(text);
        sb.Append(')');
    }
}
