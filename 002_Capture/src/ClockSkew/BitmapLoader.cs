/*
 * Both public stream overloads funnel into one overload taking a nullable size, so calls with and
 * without a size share a single path, while the path overload opens a Skia codec and passes it on.
 */
using System;
using System.IO;
using Avalonia.Media.Imaging;
using SkiaSharp;
using Resources = App.Resources;

namespace ClockSkew;

/// <summary>
/// ストリームやファイルから画像を読み込み、必要に応じて縮小してビットマップを作る。
/// </summary>
public static partial class BitmapLoader
{
    public static Bitmap LoadBitmap(Stream stream)
    {
        // default(int?) is null, so no size is passed on.
        return LoadBitmap(stream, default(int?), BitmapInterpolationMode.HighQuality);
    }

    public static Bitmap LoadBitmap(Stream stream, int size, BitmapInterpolationMode interpolationMode = BitmapInterpolationMode.HighQuality)
    {
        // The (int?) cast makes this call pick the nullable-size overload instead of calling
        // itself again.
        return LoadBitmap(stream, (int?)size, interpolationMode);
    }

    private static Bitmap LoadBitmap(string path, int size, int? maxSize)
    {
        // SKCodec.Create returns null for a file it cannot open or recognise, so that case becomes
        // an exception, and the codec is disposed when this method returns.
        using var codec = SKCodec.Create(path) ?? throw new InvalidOperationException(Resources.FormatStrings.bEb());
        return LoadBitmap(codec, size, maxSize);
    }
}
