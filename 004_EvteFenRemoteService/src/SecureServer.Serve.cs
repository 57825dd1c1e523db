using System.IO.Pipes;
using System.Text;

namespace EvteFen.RemoteService;

internal sealed partial class SecureServer
{
    /// <summary>
    /// One client connection: the client's process must be admitted; then each JSON line in is answered by
    /// one line out until the client leaves. When the last client leaves, the helper is stopped after
    /// <see cref="HelperIdle"/> unless another client comes first.
    /// </summary>
    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        using (pipe)
        {
            uint pid = Native.PipeClientProcessId(pipe);
            var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
            await using (writer.ConfigureAwait(false))
            {
                if (Admits(pid) is { } refusal)
                {
                    Log.Write("Client refused.", "pid=" + pid + ";why=" + refusal);
                    try { await writer.WriteLineAsync(Wire.Refused(refusal)).ConfigureAwait(false); }
                    catch (IOException) { }
                    return;
                }

                lock (_sync)
                {
                    _clients++;
                    _idle?.Dispose();
                    _idle = null;
                }

                try
                {
                    using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                    while (await reader.ReadLineAsync(_stop.Token).ConfigureAwait(false) is { } line)
                    {
                        await writer.WriteLineAsync(await HandleAsync(line, pid).ConfigureAwait(false)).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
                {
                    // The client left or the service stops.
                }
                finally
                {
                    lock (_sync)
                    {
                        if (--_clients == 0 && !_stop.IsCancellationRequested)
                        {
                            _idle = new Timer(_ => _ = StopHelperWhenIdleAsync(), null, HelperIdle, Timeout.InfiniteTimeSpan);
                        }
                    }
                }
            }
        }
    }
}
