using App.Recording;
using Capture2;

namespace Capture.Sessions;

internal sealed class ScreenCaptureSession : ConnectionBase, IDisposable
{
    private System.Func<WaylandSource> waylandFactory;
    private System.Action<string, string> log;
    /// <summary>
    /// Static, so one value is shared by every session.
    /// </summary>
    private static string? helperPath;
    private System.Diagnostics.Process? process;
    private RecordingSink? recorder;
    private int disposed;

    public ScreenCaptureSession(Func<WaylandSource> wayland, Action<string, string> log)
    {
        waylandFactory = wayland;
        this.log = log;
    }

    public event Action<byte[], bool>? AccessUnit;

    public event Action<string>? Ended;

    public string? SoundPipe
    {
        get
        {
            return null;
        }
    }

    public void Close() { }


    public Task<(int Width, int Height)?> GetFrameSizeAsync(CaptureOptions options, CancellationToken cancellationToken)
    {
        return Task.FromResult<(int, int)?>(null);
    }
    public void Dispose()
    {
        // Sets the flag before the fields are cleared, so a repeated Dispose finds nothing left to
        // release.
        Interlocked.Exchange(ref disposed, 1);
        // KillAndDispose accepts null, so a session that never started a process disposes without
        // error.
        ProcessHelper.KillAndDispose(process);
        process = null;
        recorder?.Dispose();
        recorder = null;
    }
}
