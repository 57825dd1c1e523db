using EvteFen.Core.Editing;

namespace Playlists;

/// <summary>
/// A still image composited over the recording in post, like a logo in the corner.
/// <para>
/// Geometry is stored canvas-relative (0–1 of the final frame) rather than in pixels, so one
/// position holds for any output resolution.
/// </para>
/// </summary>
public sealed record WatermarkFrame(
    string ImagePath,
    double Left,
    double Top,
    double Width,
    double Opacity,
    double ImageAspect)
{
    /// <summary>Narrowest the logo may be made, as a fraction of the canvas width.</summary>
    public const double MinWidth = 0.02;

    /// <summary>The whole canvas extent in canvas-relative units.</summary>
    public const double FullExtent = 1d;

    /// <summary>Distance kept from the canvas edge when the logo is anchored to a corner.</summary>
    public const double Margin = 0.03;

    /// <summary>Logo height for the current width, from its own aspect (never a fixed height).</summary>
    public double HeightFor(double outputAspect) =>
        Width * Sane(outputAspect) / Sane(ImageAspect);

    /// <summary>Logo rectangle as (x, y, width, height), 0–1 of the canvas.</summary>
    public (double X, double Y, double Width, double Height) GetBounds(double outputAspect) =>
        (Left, Top, Width, HeightFor(outputAspect));

    /// <summary>
    /// <see cref="Width"/> and <see cref="Opacity"/> pulled into their range, then the position
    /// kept on-canvas.
    /// </summary>
    public WatermarkFrame FitWithin(double outputAspect)
    {
        // Non-finite widths fall back to a fifth of the canvas; others are held between MinWidth
        // and the full canvas.
        double width = double.IsFinite(Width) ? Math.Clamp(Width, MinWidth, 1) : 0.2;
        var normalized = this with
        {
            Width = width,
            Opacity = double.IsFinite(Opacity) ? Math.Clamp(Opacity, 0, 1) : 1,
            ImageAspect = Sane(ImageAspect),
        };
        // A logo taller than the canvas cannot be kept on-screen; `Width` alone is no bound on the height.
        double height = normalized.HeightFor(outputAspect);
        // Height is Width × outputAspect / ImageAspect, so a 0.8-wide square logo on 16:9 output
        // comes out about 1.42 canvases tall; shrinking Width by that ratio brings it back to 1,
        // unless MinWidth stops it first.
        if (height > 1)
        {
            normalized = normalized with { Width = Math.Max(MinWidth, width / height) };
            // MinWidth can leave the height above 1, so it is capped here so the top clamp below
            // keeps a non-negative range.
            height = Math.Min(1, normalized.HeightFor(outputAspect));
        }
        double left = double.IsFinite(Left) ? Math.Clamp(Left, 0, Math.Max(0, 1 - normalized.Width)) : 0;
        double top = double.IsFinite(Top) ? Math.Clamp(Top, 0, Math.Max(0, 1 - height)) : 0;
        return normalized with { Left = left, Top = top };
    }

    /// <summary>
    /// <see cref="FitWithin"/>, then, for a named corner or the centre, re-anchored there. The size
    /// survives; only the position is derived.
    /// </summary>
    public WatermarkFrame PlaceWatermark(WatermarkPlacement placement, double outputAspect)
    {
        var normalized = FitWithin(outputAspect);
        // Custom keeps the caller's position, only fitted into range.
        if (placement == WatermarkPlacement.Custom)
        {
            return normalized;
        }
        double height = normalized.HeightFor(outputAspect);
        double marginX = Margin;
        // The vertical margin is scaled by the output aspect so that, in pixels, it matches the
        // horizontal one; on 16:9 that gives 0.03 × 1.78 ≈ 0.053 of the height.
        double marginY = Margin * Sane(outputAspect);
        (double left, double top) = placement switch
        {
            WatermarkPlacement.TopLeft => (marginX, marginY),
            WatermarkPlacement.TopRight => (1 - marginX - normalized.Width, marginY),
            WatermarkPlacement.BottomLeft => (marginX, 1 - marginY - height),
            WatermarkPlacement.BottomRight => (1 - marginX - normalized.Width, 1 - marginY - height),
            _ => ((1 - normalized.Width) / 2, (1 - height) / 2),
        };
        // Fitting again keeps the anchor on-canvas when the logo plus its margins is larger than
        // the canvas.
        return (normalized with { Left = left, Top = top }).FitWithin(outputAspect);
    }

    /// <summary>
    /// Which corner/centre anchor this overlay's position matches, else
    /// <see cref="WatermarkPlacement.Custom"/>; only the position is compared.
    /// </summary>
    public WatermarkPlacement DetectPlacement(double outputAspect)
    {
        // The tolerance is about two pixels at 1080p, so pixel rounding does not make a stored
        // corner read as Custom.
        const double tolerance = 0.002;
        foreach (WatermarkPlacement placement in new[]
        {
            WatermarkPlacement.TopLeft,
            WatermarkPlacement.TopRight,
            WatermarkPlacement.BottomLeft,
            WatermarkPlacement.BottomRight,
            WatermarkPlacement.Center,
        })
        {
            // Each candidate is fitted from this overlay's own size, so only the positions differ
            // between them.
            var anchored = PlaceWatermark(placement, outputAspect);
            if (Math.Abs(anchored.Left - Left) < tolerance && Math.Abs(anchored.Top - Top) < tolerance)
            {
                return placement;
            }
        }
        return WatermarkPlacement.Custom;
    }

    /// <summary>
    /// Pixel position and width as (x, y, width) in an <paramref name="outputWidth"/> ×
    /// <paramref name="outputHeight"/> frame, kept inside the frame horizontally.
    /// </summary>
    public (int X, int Y, int Width) ToPixelRect(int outputWidth, int outputHeight)
    {
        // A zero height is treated as one, so a degenerate frame still yields a finite aspect.
        var aspect = Sane((double)outputWidth / Math.Max(1, outputHeight));
        var normalized = FitWithin(aspect);
        // The width is at least 2 pixels because the scale filter keeps the height even with -2,
        // and a 1-pixel width is avoided as well.
        var width = Math.Max(2, (int)Math.Round(normalized.Width * outputWidth));
        var left = (int)Math.Round(normalized.Left * outputWidth);
        var top = (int)Math.Round(normalized.Top * outputHeight);
        // Y is only kept non-negative; the rendered height comes from the filter's own scaling, so
        // it is not clamped against the bottom here.
        return (
            X: Math.Clamp(left, 0, Math.Max(0, outputWidth - width)),
            Y: Math.Max(0, top),
            Width: Math.Min(width, outputWidth));
    }

    /// <summary>ffmpeg filter fragment scaling the overlay image, with its opacity applied.</summary>
    public string FormatOverlay(int outputWidth, int outputHeight)
    {
        var pixels = ToPixelRect(outputWidth, outputHeight);
        // Invariant formatting keeps a decimal point in the filter text under any culture; -2
        // picks an even height that preserves the image aspect.
        var filter = FormattableString.Invariant($"scale={pixels.Width}:-2");
        var opacity = Math.Clamp(Opacity, 0, 1);
        // Near-opaque values skip the alpha conversion so fully opaque logos keep the plain scale
        // filter.
        if (opacity < 0.999)
        {
            filter += FormattableString.Invariant($",format=yuva420p,colorchannelmixer=aa={opacity}");
        }
        return filter;
    }

    /// <summary>ffmpeg position of the overlay in pixels.</summary>
    public string FormatOffset(int outputWidth, int outputHeight)
    {
        var pixels = ToPixelRect(outputWidth, outputHeight);
        return FormattableString.Invariant($"{pixels.X}:{pixels.Y}");
    }

    /// <summary>
    /// Non-finite, zero, negative or tiny aspects become 1, so the divisions in HeightFor never
    /// blow up.
    /// </summary>
    private static double Sane(double aspect) =>
        double.IsFinite(aspect) && aspect > 1e-3 ? aspect : 1;
}

/// <summary>A point the view is centred on at a given time.</summary>
/// <param name="Time">Seconds into the final rendered video.</param>
/// <param name="X">Horizontal centre, 0–1 of the canvas.</param>
/// <param name="Y">Vertical centre, 0–1 of the canvas.</param>
public readonly record struct PanPoint(double Time, double X, double Y);

/// <summary>
/// A time window in which the view is zoomed in and follows its pan points.
/// </summary>
/// <param name="Start">Seconds into the final rendered video where the window begins.</param>
/// <param name="End">Seconds into the final rendered video where the window ends.</param>
/// <param name="Zoom">Zoom factor held inside the window (1 = original size).</param>
/// <param name="Points">Where the zoom is centred over the window, ordered by time.</param>
/// <param name="Glide">Whether the view moves between points continuously instead of holding until shortly before each one.</param>
public sealed record ZoomSegment(
    double Start,
    double End,
    double Zoom,
    IReadOnlyList<PanPoint> Points,
    bool Glide = false)
{
    /// <summary>
    /// Time the zoom-in transition is finished: the start itself for a window that opens at
    /// time zero, else a short transition after it.
    /// </summary>
    public double InEnd => StartsZoomed
        ? Start
        : Math.Min(End, Start + ZoomPlanner.InTransitionTime);

    /// <summary>
    /// Time the zoom-out begins: the end itself for a window that reaches
    /// <paramref name="end"/>, else a short lead before the window ends.
    /// </summary>
    public double OutStartFor(double end) => CoversTime(end)
        ? End
        : Math.Max(Start, End - ZoomPlanner.OutLeadTime);

    /// <summary>Whether the window opens at the timeline's start.</summary>
    public bool StartsZoomed => Start <= ZoomPlanner.Epsilon;

    /// <summary>Whether the window reaches <paramref name="end"/>.</summary>
    public bool CoversTime(double end) => End >= end - ZoomPlanner.Epsilon;

    /// <summary>
    /// The time of the point at <paramref name="index"/>; the first point takes effect at
    /// <see cref="InEnd"/>.
    /// </summary>
    public double TimeAt(int index) => index > 0
        ? Points[index].Time
        : InEnd;
}

/// <summary>A moment's zoom factor and centre.</summary>
/// <param name="Time">Seconds into the final rendered video.</param>
/// <param name="Zoom">Zoom factor (1 = original size).</param>
/// <param name="CenterX">Horizontal centre, 0–1 of the canvas.</param>
/// <param name="CenterY">Vertical centre, 0–1 of the canvas.</param>
public readonly record struct ZoomKeyframe(double Time, double Zoom, double CenterX, double CenterY);
