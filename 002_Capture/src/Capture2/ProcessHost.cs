using System.Diagnostics;
using Capture;

namespace Capture2;

/// <summary>再生プロセス</summary>
internal sealed class ProcessHost : IDisposable
{
    private Process? proc;
    private int destroyed;
    private Action<string, string> log;
    private OutputChannel? channel;

    /// <summary>標準出力の受信</summary>
    public event Action<byte[]>? Data;

    public ProcessHost(Action<string, string> log)
    {
        this.log = log;
    }

    public void Dispose()
    {
        // The flag is set before the kill. The channel is nulled so a repeat Dispose does not
        // dispose it again.
        Interlocked.Exchange(ref destroyed, 1);
        ProcessHelper.KillAndDispose(proc);
        proc = null;
        channel?.Dispose();
        channel = null;
    }
}
