using System.Collections.Generic;
using App.Strings;
using App.Styling;

namespace App.Layout;

/// <summary>
/// The computed layout of a framed block on a canvas, in pixels.
/// </summary>
/// <param name="CanvasWidth">Total canvas width in pixels.</param>
/// <param name="CanvasHeight">Total canvas height in pixels.</param>
/// <param name="X">Top-left x of the block within the canvas.</param>
/// <param name="Y">Top-left y of the block within the canvas.</param>
/// <param name="Width">Block width in pixels.</param>
/// <param name="Height">Block height in pixels.</param>
/// <param name="Radius">Corner radius in pixels; 0 for a square corner.</param>
/// <param name="ShadowBlur">Shadow blur radius in pixels.</param>
/// <param name="ShadowOffset">Shadow offset in pixels.</param>
/// <param name="ShadowOpacity">Shadow opacity; 0 when the intensity is 0.</param>
public readonly record struct ShapeLayout(
    int CanvasWidth,
    int CanvasHeight,
    int X,
    int Y,
    int Width,
    int Height,
    double Radius,
    double ShadowBlur,
    double ShadowOffset,
    double ShadowOpacity)
{
    /// <summary>Scales position, size, radius and shadow values by a factor.</summary>
    public (double X, double Y, double Width, double Height, double Radius, double ShadowBlur, double ShadowOffset) Scale(double factor) =>
        (X * factor, Y * factor, Width * factor, Height * factor, Radius * factor, ShadowBlur * factor, ShadowOffset * factor);

    /// <inheritdoc />
    public override string ToString()
    {
        System.Text.StringBuilder builder = new();
        builder.Append(StringTable.Geometry_ToString_01());
        builder.Append(StringTable.StringEntry13());
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append(StringTable.Geometry_PrintMembers_02());
        builder.Append(CanvasWidth.ToString());
        builder.Append(StringTable.Geometry_PrintMembers_03());
        builder.Append(CanvasHeight.ToString());
        builder.Append(StringTable.Geometry_PrintMembers_04());
        builder.Append(X.ToString());
        builder.Append(StringTable.Geometry_PrintMembers_05());
        builder.Append(Y.ToString());
        builder.Append(StringTable.Geometry_PrintMembers_06());
        builder.Append(Width.ToString());
        builder.Append(StringTable.Geometry_PrintMembers_07());
        builder.Append(Height.ToString());
        builder.Append(StringTable.Geometry_PrintMembers_08());
        builder.Append(Radius.ToString());
        builder.Append(StringTable.Geometry_PrintMembers_09());
        builder.Append(ShadowBlur.ToString());
        builder.Append(StringTable.Geometry_PrintMembers_10());
        builder.Append(ShadowOffset.ToString());
        builder.Append(StringTable.Geometry_PrintMembers_11());
        builder.Append(ShadowOpacity.ToString());
        return true;
    }
}

/// <summary>
/// Computes shape layouts for framed blocks and holds the gradient presets.
/// </summary>
public static class ShapeLayouts
{
    /// <summary>The largest padding, as a fraction of the short side.</summary>
    public const double PaddingRatio = 0.2;

    /// <summary>The largest corner rounding, as a fraction of the block's short side.</summary>
    public const double RoundingRatio = 0.12;

    /// <summary>The built-in gradient presets, one per picker entry.</summary>
    public static IReadOnlyList<Transition2> Gradients { get; } =
    [
        new(StringTable.CaptureStyle_Gradients_01(), StringTable.CaptureStyle_Gradients_02(), 35.0),
        new(StringTable.CaptureStyle_Gradients_03(), StringTable.CaptureStyle_Gradients_04(), 35.0),
        new(StringTable.CaptureStyle_Gradients_05(), StringTable.CaptureStyle_Gradients_06(), 35.0),
        new(StringTable.CaptureStyle_Gradients_07(), StringTable.CaptureStyle_Gradients_08(), 90.0),
        new(StringTable.CaptureStyle_Gradients_09(), StringTable.CaptureStyle_Gradients_10(), 90.0),
        new(StringTable.CaptureStyle_Gradients_11(), StringTable.CaptureStyle_Gradients_12(), 35.0),
        new(StringTable.CaptureStyle_Gradients_13(), StringTable.CaptureStyle_Gradients_14(), 35.0),
        new(StringTable.CaptureStyle_Gradients_15(), StringTable.CaptureStyle_Gradients_16(), 90.0),
    ];

    /// <summary>
    /// The layout for a canvas of the given size: a block centred on the canvas inside a border,
    /// with a rounded corner and a drop shadow. Block size and position are rounded down to even
    /// pixels.
    /// </summary>
    public static ShapeLayout ComputeLayout(FrameStyle style, int width, int height, double aspect)
    {
        // Normalising first bounds padding to at most 0.2 of the short side. Each side's inset
        // area is then at least 60% of the canvas, before the floor of 8 applies.
        style = style.Normalized();
        // With a minimum canvas of 16, Pixel(width) is at least 16. The clamps below therefore
        // never receive max < min.
        width = System.Math.Max(16, width);
        height = System.Math.Max(16, height);
        // The negated comparison also catches NaN, which fails every comparison. IsFinite rejects
        // infinity. Zero, negative or non-finite aspects fall back to the canvas's own ratio.
        if (!(aspect > 0) || !double.IsFinite(aspect))
        {
            aspect = (double)width / height;
        }

        int shortSide = System.Math.Min(width, height);
        double border = style.Padding * shortSide;
        double maxWidth = System.Math.Max(8, width - 2 * border);
        double maxHeight = System.Math.Max(8, height - 2 * border);

        // Fit the block into the border-inset area at the requested aspect ratio.
        double blockWidth = System.Math.Min(maxWidth, maxHeight * aspect);
        // Worked example for a 1000x600 canvas at padding 0.06 and aspect 16/9. The border is 36,
        // so maxWidth is 928 and maxHeight is 528. The block is 928 wide, min(928, 938.7), and 522
        // high.
        double blockHeight = blockWidth / aspect;
        // Pixel keeps both size and bounds even. The block therefore never exceeds the canvas and
        // is never smaller than 2x2.
        int w = System.Math.Clamp(Pixel(blockWidth), 2, Pixel(width));
        int h = System.Math.Clamp(Pixel(blockHeight), 2, Pixel(height));
        // Because w is at most width, the offset is never negative. Rounding down to even can
        // shift the block up to one pixel left or up of true centre. In the example, y is
        // Pixel(39) = 38.
        int x = Pixel((width - w) / 2.0);
        int y = Pixel((height - h) / 2.0);

        // Shadow is at most 1, so the blur is at most 9% of the short side. The offset is always a
        // fifth of the blur.
        double shadowBlur = style.Shadow * 0.09 * shortSide;
        // Rounding is capped at 0.12, which stays below half the short side. The min against half
        // the short side therefore only matters for unnormalised values. Opacity jumps from 0 to
        // at least 0.2 once any shadow is set, reaching 0.6 at full intensity.
        return new ShapeLayout(
            CanvasWidth: width,
            CanvasHeight: height,
            X: x,
            Y: y,
            Width: w,
            Height: h,
            Radius: System.Math.Min(style.Rounding * System.Math.Min(w, h), System.Math.Min(w, h) / 2.0),
            ShadowBlur: shadowBlur,
            ShadowOffset: shadowBlur * 0.2,
            ShadowOpacity: style.Shadow <= 0 ? 0 : 0.2 + 0.4 * style.Shadow);
    }

    /// <summary>
    /// Builds a culture-invariant key from the layout's block size, canvas size and position.
    /// </summary>
    public static string CacheKey(ShapeLayout layout)
    {
        System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.InvariantCulture;
        // The invariant culture keeps the integers free of culture-specific formatting. Radius and
        // shadow values are not in the key, so layouts that differ only in those share a key.
        return string.Create(culture, $"{StringTable.Layout_CacheKey_01()}{layout.Width}{StringTable.Layout_CacheKey_Separator()}{layout.Height}{StringTable.Layout_CacheKey_02()}{layout.CanvasWidth}{StringTable.Layout_CacheKey_Separator()}{layout.CanvasHeight}{StringTable.Layout_CacheKey_Separator()}{layout.X}{StringTable.Layout_CacheKey_Separator()}{layout.Y}{StringTable.Layout_CacheKey_03()}");
    }

    /// <summary>Rounds a size down to the nearest even pixel, with a floor of 0.</summary>
    private static int Pixel(double size) => System.Math.Max(0, (int)System.Math.Floor(size / 2.0) * 2);
}
