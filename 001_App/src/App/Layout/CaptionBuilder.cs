/*
 * Creates, normalizes and renders overlay caption cards as filter-graph text lines. CreateCaption
 * supplies per-kind defaults, and FitCaption forces a card into a timeline of a given length with
 * every field in range. ClipToSegments maps a source-time interval onto the kept, sped-up output
 * timeline. FadeDuration is shared by FadeWeights and both line builders, so computed weights and
 * rendered fades use the same fade length. Each builder reads from baseLabel, writes to
 * outputLabel and prefixes its intermediate labels with tag, so several cards can be chained in
 * one graph.
 */
using System.Globalization;
using App.Meetings;
using App.Strings;
using App.Styling;

namespace App.Layout;

/// <summary>
/// 제목 카드 합성의 순수 로직. 툴킷 의존 없이 테스트 가능 — 필터 그래프 줄을 문자열로 만듭니다.
/// </summary>
public static class CaptionBuilder
{
    /// <summary>
    /// Kind codes stored in Caption.Kind; FitCaption clamps any other value into 0..2.
    /// </summary>
    public const int KindText = 0;
    public const int KindTitle = 1;
    public const int KindImage = 2;

    /// <summary>
    /// Motion codes stored in Caption.Motion; FitCaption clamps them into 0..2 as well.
    /// </summary>
    public const int MotionNone = 0;
    public const int MotionFade = 1;
    public const int MotionBlur = 2;

    public const string BlurFilter = "blur";
    public const double HalfUnit = 0.5;
    public const double MaxFadeRatio = 0.3;
    /// <summary>
    /// Vertical shake amplitude as a fraction of frame height, e.g. 0.04 × 1080 = 43.2 pixels.
    /// </summary>
    public const double MotionStep = 0.04;

    /// <summary>종류별 기본 카드. imagePath는 이미지 카드에서만 사용합니다.</summary>
    public static Caption CreateCaption(int kind, double start, double end, string? imagePath = null)
    {
        // Any kind other than title or image falls through to a text card. Only the image card
        // keeps imagePath, and its text and background are empty.
        return kind switch
        {
            KindTitle => new Caption(
                start,
                end,
                KindTitle,
                Translator.Translate("하일라이트 그래프에서 가장 높은 21초간"),
                0.5, 0.5, 0.09, "white",
                false, "black@0.55", MotionFade),
            KindImage => new Caption(
                start,
                end,
                KindImage,
                "",
                0.16, 0.18, 0.20, "white",
                false, "", MotionFade,
                imagePath),
            _ => new Caption(
                start,
                end,
                KindText,
                Translator.Translate("잊을 수 없는 장면"),
                0.5, 0.82, 0.055, "white",
                true, "", MotionFade),
        };
    }

    /// <summary>타임라인 길이 안으로 클램핑.</summary>
    public static Caption FitCaption(Caption c, double total)
    {
        // The timeline is treated as at least 0.5 s long, so the clamp bounds below never cross.
        double t = Math.Max(HalfUnit, total);

        // The start must leave room for a 0.5 s card, and the end must come at least 0.5 s after
        // the start. For example, total 10 with Start 12 and End 15 gives 9.5 to 10. NaN or
        // infinite times fall back to 0 and start + 0.5.
        double start = Math.Clamp(FiniteOr(c.Start, 0), 0, t - HalfUnit);
        double end = Math.Clamp(FiniteOr(c.End, start + HalfUnit), start + HalfUnit, t);
        // A with-copy keeps Keys and ImagePath unchanged while the following steps replace only
        // the listed fields.
        Caption r = c with { };
        r = r with { Start = start, End = end };
        r = r with { Kind = Math.Clamp(c.Kind, KindText, KindImage) };
        r = r with { X = Math.Clamp(FiniteOr(c.X, 0.5), 0, 1) };
        r = r with { Y = Math.Clamp(FiniteOr(c.Y, 0.5), 0, 1) };
        // The size range is chosen from the incoming Kind: 0.03 to 1.0 for image cards, 0.02 to
        // 0.25 for all others.
        r = r with
        {
            Size = Math.Clamp(FiniteOr(c.Size, 0.05),
            c.Kind == KindImage ? 0.03 : 0.02,
            c.Kind == KindImage ? 1.0 : 0.25),
        };
        r = r with { Motion = Math.Clamp(c.Motion, MotionNone, MotionBlur) };
        // A null Text becomes an empty string.
        r = r with { Text = c.Text ?? "" };

        return r;
    }

    /// <summary>
    /// 원본 구간 [s, e)를 남긴 세그먼트만 이어 붙인 출력 타임라인의 구간(배속 반영)으로 옮깁니다.
    /// 남은 부분이 없으면 null.
    /// </summary>
    public static (double Start, double End)? ClipToSegments(
        double s,
        double e,
        IReadOnlyList<Segment> keep,
        double speed)
    {
        // outS is set by the first segment that overlaps [s, e), and outE by the last one.
        double? outS = null;
        double outE = 0;
        // Zero, negative or NaN speed is treated as 1.
        speed = speed > 0 ? speed : 1;
        // acc is the output position where the current segment begins, before speed is applied.
        double acc = 0;
        foreach (Segment seg in keep)
        {
            double a = Math.Max(s, seg.Start);
            double b = Math.Min(e, seg.End);
            if (b > a)
            {
                // Example: keep [0,5) and [10,20) with Length 5 and 10, s=3, e=12, speed 2. The
                // first segment gives outS 1.5 and outE 2.5. The second gives outE (5+12−10)/2 =
                // 3.5, so the result is (1.5, 3.5).
                outS ??= (acc + a - seg.Start) / speed;
                outE = (acc + b - seg.Start) / speed;
            }

            acc += seg.Length;
        }

        // Null is returned when no segment overlaps the interval.
        if (outS is null || outE <= outS.Value)
        {
            return null;
        }

        return (outS.Value, outE);
    }

    /// <summary>페이드 길이 — 전체의 1/3, 최대 0.3초. 정적이면 0.</summary>
    public static double FadeDuration(int motion, double total)
    {
        // A 0.6 s card fades for 0.2 s, while a 3 s or longer card caps at 0.3 s. A negative total
        // gives 0.
        return motion != MotionNone ? Math.Min(MaxFadeRatio, Math.Max(0, total) / 3.0) : 0;
    }

    /// <summary>시각 <paramref name="t"/>에서의 불투명도(페이드 인·아웃)와 블러 세기. 구간 밖이면 (0, 0).</summary>
    public static (double Alpha, double Blur) FadeWeights(int motion, double start, double end, double t)
    {
        // The interval is half-open, so t == end already counts as outside.
        if (t < start || t >= end)
        {
            return (0, 0);
        }

        double fade = FadeDuration(motion, end - start);
        if (fade <= 0)
        {
            return (1, 0);
        }

        // Example with a blur card from 0 to 3 at t=0.15: fade is 0.3, fadeIn 0.5, fadeOut 1,
        // alpha 0.5 and blur 0.5. At t=start the blur is 1.
        double fadeIn = Math.Clamp((t - start) / fade, 0, 1);
        double fadeOut = Math.Clamp((end - t) / fade, 0, 1);
        double alpha = Math.Min(fadeIn, fadeOut);
        double blur = motion == MotionBlur ? 1 - fadeIn + (1 - fadeOut) : 0;

        return (alpha, blur);
    }

    /// <summary>텍스트 카드의 필터 줄들. 박스가 켜져 있으면 배경 박스 줄이 먼저 붙습니다.</summary>
    public static IReadOnlyList<string> BuildCaptionLines(
        int inputIndex,
        string baseLabel,
        string outputLabel,
        string tag,
        int motion,
        double start,
        double end,
        int x,
        int y,
        int height,
        bool box)
    {
        var lines = new List<string>();
        double duration = end - start;
        double fade = FadeDuration(motion, duration);
        // The text chain's fade arguments are relative to the card (fade, duration − fade).
        var chain = new List<string> { StringTable.StringEntry2724(), StringTable.StringEntry2725() };
        if (fade > 0)
        {
            chain.Add(Inv(StringTable.StringEntry2726(), fade));
            chain.Add(Inv(StringTable.StringEntry2727(), duration - fade, fade));
        }

        string enable = Inv(StringTable.StringEntry2728(), start, end);
        // The box lines are emitted before the text lines. baseLabel is then rebound to the box
        // result, so the text is overlaid on top of the box.
        if (box)
        {
            var boxChain = new List<string>
            {
                Inv(StringTable.StringEntry2729(), enable),
                StringTable.StringEntry2724(),
            };
            if (fade > 0)
            {
                // The box fades use absolute timeline times (start, end − fade), unlike the
                // card-relative times in the text chain.
                boxChain.Add(Inv(StringTable.StringEntry2730(), start, fade));
                boxChain.Add(Inv(StringTable.StringEntry2727(), end - fade, fade));
            }

            lines.Add($"{StringTable.StringEntry811()}{baseLabel}{StringTable.StringEntry2731()}{tag}{StringTable.StringEntry1444()}{tag}{StringTable.StringEntry2245()}");
            lines.Add($"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry2245()}{string.Join(',', boxChain)}{StringTable.StringEntry811()}{tag}{StringTable.StringEntry2732()}");
            lines.Add($"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry1444()}{tag}{StringTable.StringEntry2733()}{enable}{StringTable.StringEntry2734()}{tag}{StringTable.StringEntry2527()}");
            baseLabel = tag + StringTable.StringEntry2735();
        }

        lines.Add(Inv(StringTable.StringEntry2736(), inputIndex, string.Join(',', chain), start, tag));
        // Blur cards with a nonzero fade get a y expression built from the shake amplitude and
        // both fade windows. Otherwise y is written as a plain invariant integer.
        string yExpr = motion == MotionBlur && fade > 0
            ? Inv(StringTable.StringEntry2737(), y, MotionStep * height, start, fade, end, fade)
            : y.ToString(CultureInfo.InvariantCulture);
        lines.Add(Inv(StringTable.StringEntry2738(), baseLabel, tag, x, yExpr, outputLabel));

        return lines;
    }

    /// <summary>키프레임으로 움직이는 이미지 카드의 필터 줄들.</summary>
    public static IReadOnlyList<string> BuildMotionLines(
        int inputIndex,
        string baseLabel,
        string outputLabel,
        string tag,
        ImageClip clip,
        int width,
        int height,
        double fps)
    {
        var lines = new List<string>();
        double duration = clip.End - clip.Start;
        double fade = FadeDuration(clip.Motion, duration);
        IReadOnlyList<Keyframe> keys = clip.Keys;
        // Box dimensions are at least 2 pixels.
        int boxWidth = Math.Max(2, clip.BoxWidth);
        int boxHeight = Math.Max(2, clip.BoxHeight);
        // The zoom filter is centred in the box and given 1 / max(1, BoxScale) as a factor. For
        // example, BoxScale 4 gives 0.25, and any value below 1 gives 1.
        string zoom = KeyframeFilters.BuildZoomFilter(
            keys,
            boxWidth,
            boxHeight,
            boxWidth / 2d,
            boxHeight / 2d,
            fps,
            1d / Math.Max(1d, clip.BoxScale),
            0d,
            0d);
        lines.Add($"{StringTable.StringEntry811()}{inputIndex}{StringTable.StringEntry2739()}{zoom}{StringTable.StringEntry811()}{tag}{StringTable.StringEntry2496()}");

        string source = tag + StringTable.StringEntry2740();
        // When keyframes change opacity, the extra scripts read the zoom output. They work on a
        // box padded by 4 pixels, and their result becomes the source for the fade chain.
        if (KeyframeFilters.HasOpacityChanges(keys))
        {
            lines.AddRange(KeyframeFilters.BuildFilterScripts(
                keys,
                source,
                tag + StringTable.StringEntry871(),
                tag + StringTable.StringEntry1253(),
                boxWidth + 4,
                boxHeight + 4,
                fps,
                duration));
            source = tag + StringTable.StringEntry871();
        }

        var chain = new List<string> { StringTable.StringEntry2724(), StringTable.StringEntry2725() };
        if (fade > 0)
        {
            chain.Add(Inv(StringTable.StringEntry2726(), fade));
            chain.Add(Inv(StringTable.StringEntry2727(), duration - fade, fade));
        }

        lines.Add(Inv(StringTable.StringEntry2741(), source, string.Join(',', chain), clip.Start, tag));

        string time = Inv(StringTable.StringEntry2742(), clip.Start);
        // The −2 offset centres the 4-pixel padding, e.g. CenterX 500 and boxWidth 200 give a base
        // x of 398. The keyframe Dx interpolation is evaluated against time, which is shifted by
        // clip.Start.
        string xExpr = Inv(
            StringTable.StringEntry2743(),
            clip.CenterX - boxWidth / 2d - 2d,
            width,
            KeyframeFilters.BuildInterpolation(keys, k => k.Dx, time));
        // Shake is added only for blur motion with a nonzero fade; otherwise an empty string is
        // formatted into the y expression.
        string shake = clip.Motion == MotionBlur && fade > 0
            ? Inv(StringTable.StringEntry2744(), MotionStep * height, clip.Start, fade, clip.End, fade)
            : "";
        string yExpr = Inv(
            StringTable.StringEntry2745(),
            clip.CenterY - boxHeight / 2d - 2d,
            height,
            KeyframeFilters.BuildInterpolation(keys, k => k.Dy, time),
            shake);
        lines.Add(Inv(StringTable.StringEntry2738(), baseLabel, tag, xExpr, yExpr, outputLabel));

        return lines;
    }

    /// <summary>자막 파일 머리 줄들. fps가 0 이하이면 30을 씁니다.</summary>
    public static IReadOnlyList<string> BuildHeaderLines(double start, double end, double fps)
    {
        return
        [
            StringTable.StringEntry2746(),
            StringTable.StringEntry1223(),
            StringTable.StringEntry2747(),
            Inv(StringTable.StringEntry2682(), fps > 0 ? fps : 30d),
            StringTable.StringEntry2132(),
            Inv(StringTable.StringEntry2748(), Math.Max(0.001, end - start)),
        ];
    }

    /// <summary>
    /// Replaces NaN or infinite values with the fallback and leaves finite values unchanged.
    /// </summary>
    private static double FiniteOr(double value, double fallback)
    {
        if (!double.IsFinite(value))
        {
            return fallback;
        }

        return value;
    }

    private static string Inv(string format, params object[] args)
    {
        // InvariantCulture keeps '.' as the decimal separator whatever the machine locale.
        return string.Format(CultureInfo.InvariantCulture, format, args);
    }
}
