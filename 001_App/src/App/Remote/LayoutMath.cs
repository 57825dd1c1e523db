/*
 * Places a source image inside a target area, maps target-space points back onto that image, and
 * sizes and budgets encoded video. FitRect's result is the rectangle MapToNormalized takes, so a
 * point on the target becomes a 0..1 position within the image. ScaleSize and EstimateBitrate
 * stand alone and share no state.
 */
using System;

namespace App.Remote;

public static class LayoutMath
{
    /// <summary>
    /// Computes the destination rectangle for a source image inside a target area.
    /// fit=true scales the source to fit and centers it; false keeps the source size at the origin.
    /// allowUpscale=false caps the scale at 1.
    /// </summary>
    public static (double X, double Y, double W, double H) FitRect(double targetWidth, double targetHeight, double sourceWidth, double sourceHeight, bool fit, bool allowUpscale = true)
    {
        // A non-positive size yields an empty rectangle, and MapToNormalized returns null for an
        // empty rectangle.
        if (sourceWidth <= 0 || sourceHeight <= 0 || targetWidth <= 0 || targetHeight <= 0) return (0, 0, 0, 0);
        if (!fit) return (0, 0, sourceWidth, sourceHeight);
        // Example: target 1920x1080 and source 1280x1024 give scales 1.5 and 1.0546875. The
        // smaller wins, so the result is 1350x1080 placed at X = 285, Y = 0.
        double scale = Math.Min(targetWidth / sourceWidth, targetHeight / sourceHeight);
        if (!allowUpscale) scale = Math.Min(scale, 1.0);
        double width = sourceWidth * scale, height = sourceHeight * scale;
        return ((targetWidth - width) / 2, (targetHeight - height) / 2, width, height);
    }

    public static (double X, double Y)? MapToNormalized(double x, double y, (double X, double Y, double W, double H) placed, bool clampOutside = false)
    {
        if (placed.W <= 0 || placed.H <= 0) return null;
        // With the rectangle (285, 0, 1350, 1080), the point (960, 540) gives u = 675 / 1350 = 0.5
        // and v = 0.5.
        double u = (x - placed.X) / placed.W;
        double v = (y - placed.Y) / placed.H;
        // A point outside the image returns null unless clampOutside is set; then it is pinned to
        // the nearest edge.
        if (!clampOutside && (u < 0 || v < 0 || u > 1 || v > 1)) return null;
        return (Math.Clamp(u, 0d, 1d), Math.Clamp(v, 0d, 1d));
    }

    public static (int Width, int Height) ScaleSize(int width, int height, int maxWidth, int maxHeight, int maxSide)
    {
        if (width <= 0 || height <= 0) return (0, 0);
        // Starting at 1 means the result never grows past the input, and each limit applies only
        // when it is positive.
        double scale = 1.0;
        if (maxWidth > 0 && maxHeight > 0) scale = Math.Min(scale, Math.Min((double)maxWidth / width, (double)maxHeight / height));
        if (maxSide > 0) scale = Math.Min(scale, maxSide / (double)Math.Max(width, height));
        // The & ~1 rounds down to an even number, with a floor of 2. Example: 1920x1080 with
        // maxSide 1280 gives scale 2/3 and 1280x720, and a height of 563 at scale 1 becomes 562.
        int scaledWidth = Math.Max(2, (int)Math.Round(width * scale) & ~1);
        int scaledHeight = Math.Max(2, (int)Math.Round(height * scale) & ~1);
        return (scaledWidth, scaledHeight);
    }

    public static int EstimateBitrate(int width, int height, int fps, bool highQuality)
    {
        // Example: 1280x720 at 30 fps without highQuality gives 2,488,320, inside the 1,000,000 to
        // 20,000,000 clamp. Doubles keep the product from overflowing int.
        return (int)Math.Clamp((double)width * height * Math.Max(1, fps) * (highQuality ? 0.16 : 0.09), 1_000_000, 20_000_000);
    }
}
