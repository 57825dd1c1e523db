using System;
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;

namespace ClockSkew;

public static partial class BitmapLoader
{
    /// <summary>
    /// Decodes the image; with <paramref name="size"/>, shrinks it so its longer side is at most that
    /// many pixels (it is never enlarged).
    /// </summary>
    public static Bitmap LoadBitmap(Stream stream, int? size, BitmapInterpolationMode interpolationMode)
    {
        if (size is null)
        {
            return new Bitmap(stream);
        }

        // The caller keeps its stream: the codec reads it through a wrapper that leaves it open.
        using var codec = SKCodec.Create(new SKManagedStream(stream, disposeManagedStream: false)) ?? throw new InvalidOperationException("The image can't be decoded.");
        return LoadBitmap(codec, size.Value, null, interpolationMode);
    }

    /// <summary>
    /// Decodes the image and shrinks it so its longer side is at most <paramref name="size"/> pixels, and
    /// at most <paramref name="maxSize"/> when one is given; a size of 0 or less keeps the image's own.
    /// </summary>
    private static Bitmap LoadBitmap(SKCodec codec, int size, int? maxSize) =>
        LoadBitmap(codec, size, maxSize, BitmapInterpolationMode.HighQuality);

    private static Bitmap LoadBitmap(SKCodec codec, int size, int? maxSize, BitmapInterpolationMode interpolationMode)
    {
        using var decoded = SKBitmap.Decode(codec) ?? throw new InvalidOperationException("The image can't be decoded.");
        int longest = Math.Max(decoded.Width, decoded.Height);
        int target = Math.Min(size > 0 ? size : longest, maxSize is > 0 ? maxSize.Value : longest);
        SKBitmap result = decoded;
        if (target < longest)
        {
            double scale = (double)target / longest;
            var info = new SKImageInfo(Math.Max(1, (int)Math.Round(decoded.Width * scale)), Math.Max(1, (int)Math.Round(decoded.Height * scale)));
            result = decoded.Resize(info, interpolationMode switch
            {
                BitmapInterpolationMode.None => SKFilterQuality.None,
                BitmapInterpolationMode.LowQuality => SKFilterQuality.Low,
                BitmapInterpolationMode.MediumQuality => SKFilterQuality.Medium,
                _ => SKFilterQuality.High,
            });
        }

        try
        {
            using var png = new MemoryStream();
            result.Encode(png, SKEncodedImageFormat.Png, 100);
            png.Position = 0;
            return new Bitmap(png);
        }
        finally
        {
            if (!ReferenceEquals(result, decoded))
            {
                result.Dispose();
            }
        }
    }
}
