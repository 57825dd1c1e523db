/*
 * Holds one captured frame as either JPEG bytes or raw BGRA pixels; each of the two factories
 * fills one span and leaves the other empty. As a ref struct it only borrows those spans and
 * cannot be stored on the heap.
 */
using System;

namespace Capture;

/// <summary>
/// A captured frame, either JPEG encoded or as raw BGRA pixels.
/// </summary>
public readonly ref struct VideoFrame
{
    private VideoFrame(ReadOnlySpan<byte> jpeg, ReadOnlySpan<byte> bgra, int width, int height, int stride, bool isCamera)
    {
        Jpeg = jpeg;
        Bgra = bgra;
        Width = width;
        Height = height;
        Stride = stride;
        IsCamera = isCamera;
    }

    public ReadOnlySpan<byte> Jpeg { get; }
    public ReadOnlySpan<byte> Bgra { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public bool IsCamera { get; }

    /// <summary>
    /// JPEG frames get zero width, height and stride, so their size is not recorded here.
    /// </summary>
    public static VideoFrame FromJpeg(ReadOnlySpan<byte> jpeg, bool isCamera) =>
        new(jpeg, default, 0, 0, 0, isCamera);

    public static VideoFrame FromBgra(ReadOnlySpan<byte> bgra, int width, int height, int stride, bool isCamera) =>
        new(default, bgra, width, height, stride, isCamera);
}
