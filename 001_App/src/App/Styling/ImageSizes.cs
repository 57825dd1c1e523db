using System.Collections.Generic;

namespace App.Styling;

/// <summary>
/// The picture shapes and areas the main dialog offers, and the dimensions they resolve to.
/// </summary>
public static class ImageSizes
{
    /// <summary>
    /// The shapes the main dialog offers, first being the default.
    /// </summary>
    public static IReadOnlyList<(int Width, int Height)> Shapes { get; } = [(1, 1), (16, 9), (9, 16), (3, 2), (2, 3)];

    /// <summary>
    /// The areas the main dialog offers.
    /// </summary>
    public static IReadOnlyList<int> Areas { get; } = [589824, 1048576, 1638400];

    /// <summary>
    /// Resolves an offered shape and an offered area into dimensions.
    /// </summary>
    public static (int Width, int Height) GetDimensions(int shape, int area)
    {
        // Out-of-range indices are clamped to the first or last entry instead of throwing.
        var (width, height) = Shapes[System.Math.Clamp(shape, 0, Shapes.Count - 1)];
        return GetDimensionsForRatio((double)width / height, Areas[System.Math.Clamp(area, 0, Areas.Count - 1)]);
    }

    /// <summary>
    /// The dimensions for a ratio and an area, snapped to multiples of 16 and
    /// at least 256 each.
    /// </summary>
    public static (int Width, int Height) GetDimensionsForRatio(double ratio, int area)
    {
        // A non-finite or non-positive ratio falls back to square; others are held between 1:4 and
        // 4:1.
        ratio = double.IsFinite(ratio) && ratio > 0 ? System.Math.Clamp(ratio, 0.25, 4) : 1;
        // For 16:9 at 1048576, width is √(1048576 × 1.778) ≈ 1365.3, snapped to 1360, and height ≈
        // 768.
        int width = Snap(System.Math.Sqrt(area * ratio));
        int height = Snap(System.Math.Sqrt(area / ratio));
        return (width, height);
    }

    private static int Snap(double dimension)
    {
        // The 256 floor is applied after snapping, so the result stays a multiple of 16 but the
        // area may exceed the one asked for.
        return System.Math.Max(256, (int)System.Math.Round(dimension / 16) * 16);
    }
}
