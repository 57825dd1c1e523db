using System.Diagnostics;

namespace Capture2;

/// <summary>高速デコーダへ送る</summary>
internal sealed class FrameWriter : IDisposable
{
    private readonly int width;
    private readonly int height;
    private readonly Process proc;
    private readonly int frameSize;
    private int closed;

    /// <summary>横幅</summary>
    public int Width
    {
        get { return width; }
    }

    /// <summary>高さ</summary>
    public int Height
    {
        get { return height; }
    }

    /// <summary>1枚を書く</summary>
    public void WriteFrame(byte[] pixels)
    {
        // Each frame is followed by the six-byte terminator and flushed at once. A write to a
        // closed or exited process drops the frame.
        try
        {
            var s = proc.StandardInput.BaseStream;
            s.Write(pixels);
            s.Write(terminator);
            s.Flush();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
        }
    }

    public void Dispose()
    {
        // The flag is set before the process is killed.
        Interlocked.Exchange(ref closed, 1);
        ProcessHelper.KillAndDispose(proc);
    }

    /// <summary>終端ヘッダー</summary>
    private static readonly byte[] terminator = [0, 0, 0, 1, 0x09, 0xF0];
}
