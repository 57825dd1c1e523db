using System.Diagnostics;
using LibVLCSharp.Shared;

namespace Capture2;

/// <summary>A capture back end: its state switches, the overlay it draws, and why it can't run.</summary>
internal interface ICaptureBackend : IDisposable
{
    string? Problem { get; }

    void SetPosition(double x, double y);

    void SetPixelSize(int width, int height);

    void SetName(string name);

    void SetValue(string name, bool value);
}

/// <summary>Reads a process's output on a background thread and hands each chunk on, until it ends or is disposed.</summary>
internal sealed class OutputChannel : IDisposable
{
    private readonly Stream source;

    public OutputChannel(Stream source, Action<byte[]> received)
    {
        this.source = source;
        new Thread(() =>
        {
            var buffer = new byte[65536];
            try
            {
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received(buffer.AsSpan(0, read).ToArray());
                }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException)
            {
            }
        }) { IsBackground = true }.Start();
    }

    public void Dispose() => source.Dispose();
}

/// <summary>The one LibVLC of the program, created on first use, or why it could not be.</summary>
internal static class LibVlcHost
{
    private static readonly Lazy<(LibVLC? Instance, string FailureReason)> Host = new(() =>
    {
        try
        {
            Core.Initialize();
            return (new LibVLC(), string.Empty);
        }
        catch (Exception error) when (error is VLCException or DllNotFoundException or TypeInitializationException or InvalidOperationException)
        {
            return (null, error.Message);
        }
    });

    public static LibVLC? Instance => Host.Value.Instance;

    public static string FailureReason => Host.Value.FailureReason;
}
