/*
 * Runs one encode process and moves data through it on four concurrent loops. Start2 launches the
 * process, and a thread reads its stdout, aligns the MPEG-TS stream and passes batches of 188-byte
 * packets to the fragmenter and to either the delay buffer or the outputs. Lines from SendLine
 * reach stdin through a queue drained by a second thread. Stderr is parsed into the progress
 * properties and LastError, and a task waits for exit, completes the queue and raises
 * EndedByItself unless Stop or StopAsync set the stopping flag first.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;

namespace App.Recording;

/// <summary>
/// A running ffmpeg encode pass: input lines are queued to its stdin, its MPEG-TS stdout is split into 188-byte packets
/// for the fragmenter and the delay buffer or the outputs, and its stderr reports the progress statistics.
/// </summary>
internal sealed partial class CaptureSession
{
    /// <summary>
    /// 348 equals the packet capacity of the 65424-byte transport buffer (348 × 188).
    /// </summary>
    private const int QueueBound = 348;
    private readonly string ffmpegPath;
    private readonly IReadOnlyList<string> arguments;
    private readonly string outputPath;
    private readonly F fragmenter; // null when not used
    /// <summary>
    /// When set, this receives every packet batch instead of the outputs.
    /// </summary>
    private readonly e delayBuffer; // null when not used
    /// <summary>
    /// These get packet batches directly only when there is no delay buffer.
    /// </summary>
    private readonly IReadOnlyList<o> outputs;
    private readonly System.Action<string, string> log;
    private readonly BlockingCollection<string> inputQueue;
    private System.Diagnostics.Process process;
    private volatile bool stopping; // true after our own stop, so the exit is not reported as an end
    private double fps;
    private long droppedFrames;
    private double speed;
    private double streamSeconds;
    private string lastError;

    /// <summary>
    /// Raised from AwaitExit when the process exits without Stop or StopAsync having set stopping
    /// first.
    /// </summary>
    public event System.Action<CaptureSession>? EndedByItself;
    public double Fps { get => fps; private set => fps = value; }
    public long DroppedFrames { get => droppedFrames; private set => droppedFrames = value; }

    /// <summary>
    /// Seconds currently held by the delay buffer, 0 when no delay buffer is in use.
    /// </summary>
    public double DelayHeld => delayBuffer?.HeldSeconds ?? 0;

    public double StreamSeconds { get => streamSeconds; private set => streamSeconds = value; }

    public double Speed { get => speed; private set => speed = value; }

    public string LastError { get => lastError; private set => lastError = value; }

    /// <summary>
    /// Starts the encode pass and the reader threads. false when the process could not be started.
    /// </summary>
    public bool Start2()
    {
        // A null result means launch failed, so nothing else is started and process stays unset,
        // which makes StopAsync return at once.
        System.Diagnostics.Process started = P.A(ffmpegPath, arguments, true, true, outputPath);
        if (started is null)
        {
            LastError = Resources.FormatStrings.byi();
            return false;
        }
        process = started;
        // Stdout and stdin get dedicated threads because they block on pipe I/O for the whole
        // session; the threads are background threads, so they do not keep the app alive, and
        // progress and exit watching run as pool tasks.
        new System.Threading.Thread((System.Threading.ThreadStart)delegate
        {
            PumpTransport(started);
        })
        {
            IsBackground = true,
            Name = Resources.FormatStrings.byJ()
        }.Start();
        new System.Threading.Thread((System.Threading.ThreadStart)delegate
        {
            PumpStdin(started);
        })
        {
            IsBackground = true,
            Name = Resources.FormatStrings.byj()
        }.Start();
        _ = System.Threading.Tasks.Task.Run(() => PumpProgress(started));
        _ = System.Threading.Tasks.Task.Run(() => AwaitExit(started));
        return true;
    }

    /// <summary>
    /// Queues one line for the encode pass. Ignored when the queue has been completed.
    /// </summary>
    public void SendLine(string line)
    {
        try
        {
            // After AwaitExit calls CompleteAdding, Add throws InvalidOperationException, which is
            // swallowed, so late lines are dropped.
            inputQueue.Add(line);
        }
        catch (System.InvalidOperationException)
        {
        }
    }

    private void PumpStdin(System.Diagnostics.Process target)
    {
        try
        {
            // The enumeration blocks until a line arrives and ends once the queue is completed and
            // drained, which AwaitExit triggers on exit.
            foreach (string item in inputQueue.GetConsumingEnumerable())
            {
                // Lines still queued when the process has exited are not written.
                if (target.HasExited)
                {
                    break;
                }
                target.StandardInput.Write(item);
                // Each line is flushed so it reaches the process at once instead of waiting in the
                // writer's buffer.
                target.StandardInput.Flush();
            }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.InvalidOperationException)
        {
        }
    }

    public void Stop()
    {
        // This is set before the kill so AwaitExit treats the exit as requested and raises no
        // EndedByItself.
        stopping = true;
        // Here the argument is false; StopAsync passes true, and only after the process is gone.
        delayBuffer?.A(false);
        try
        {
            // process is null if Start2 never succeeded, and errors from killing an already exited
            // process are swallowed.
            process?.Kill(entireProcessTree: true);
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException || ex is System.ComponentModel.Win32Exception)
        {
        }
    }

    /// <summary>
    /// Asks the encode pass to quit, waits up to five seconds for it before killing it, then releases the delay buffer.
    /// </summary>
    public async System.Threading.Tasks.Task StopAsync()
    {
        stopping = true;
        System.Diagnostics.Process running = process;
        if (running == null)
        {
            return;
        }
        // The line goes through the stdin queue, so it is written after any lines queued before
        // it.
        SendLine(Resources.FormatStrings.ctD());
        await System.Threading.Tasks.Task.Run(delegate
        {
            try
            {
                // The wait runs on the pool so the caller is not blocked; if the process still
                // runs after 5 s, it and its children are killed and given 2 s more.
                if (!running.WaitForExit(5000))
                {
                    running.Kill(entireProcessTree: true);
                    running.WaitForExit(2000);
                }
            }
            catch (System.Exception ex) when (ex is System.InvalidOperationException || ex is System.ComponentModel.Win32Exception)
            {
            }
        });
        // This is reached only when a process was started.
        delayBuffer?.A(true);
    }

    private async System.Threading.Tasks.Task AwaitExit(System.Diagnostics.Process target)
    {
        try
        {
            await target.WaitForExitAsync();
        }
        catch (System.Exception ex) when (ex is System.InvalidOperationException || ex is System.ComponentModel.Win32Exception)
        {
        }
        // Completing the queue ends PumpStdin's loop and turns later SendLine calls into no-ops.
        inputQueue.CompleteAdding();
        if (!stopping)
        {
            // The message uses the last line PumpProgress kept as LastError, or a fallback text
            // when there was none.
            log(Resources.FormatStrings.Dwe(), Resources.FormatStrings.kY() + (LastError ?? Resources.FormatStrings.bs()));
            EndedByItself?.Invoke(this);
        }
    }

    /// Reads the encode pass's stdout, resynchronises on the TS sync byte and hands whole 188-byte packets on.
    private void PumpTransport(System.Diagnostics.Process target)
    {
        // 65424 bytes is exactly 348 packets of 188 bytes, so flags holds one entry per packet of
        // a full buffer.
        byte[] buffer = new byte[65424];
        bool[] flags = new bool[348];
        int filled = 0;
        try
        {
            System.IO.Stream baseStream = target.StandardOutput.BaseStream;
            while (true)
            {
                // Reads append after any partial packet left from the last pass, and because under
                // 188 bytes remain after each pass there is always room; a read of 0 means stdout
                // closed.
                int read = baseStream.Read(buffer, filled, buffer.Length - filled);
                if (read <= 0)
                {
                    break;
                }
                filled += read;
                // Only the buffer start is checked: if it is not 71 (0x47), the data is shifted to
                // the first 71 found, or all of it is dropped if there is none. Example: filled
                // 400 with the first 71 at 12 gives filled 388, so two packets (376 bytes) go out
                // and 12 bytes carry over.
                if (buffer[0] != 71)
                {
                    int syncIndex = System.Array.IndexOf(buffer, (byte)71, 0, filled);
                    if (syncIndex < 0)
                    {
                        filled = 0;
                        continue;
                    }
                    System.Buffer.BlockCopy(buffer, syncIndex, buffer, 0, filled - syncIndex);
                    filled -= syncIndex;
                }
                int packets = filled / 188;
                if (packets == 0)
                {
                    continue;
                }
                for (int i = 0; i < packets; i++)
                {
                    // flags[i] holds packetInspector.B's result for packet i, and the same array
                    // goes with the buffer to every consumer.
                    flags[i] = packetInspector.B(buffer.AsSpan(i * 188, 188));
                }
                // The fragmenter sees every batch in addition to the delay buffer or the outputs.
                fragmenter?.A(buffer, packets, flags);
                // The buffer is reused on the next pass, so its contents change after these calls
                // return.
                if (delayBuffer != null)
                {
                    delayBuffer.A(buffer, packets, flags);
                }
                else
                {
                    foreach (o item in outputs)
                    {
                        item.A(buffer, packets, flags, packetInspector);
                    }
                }
                int consumed = packets * 188;
                // The trailing partial packet is moved to the front to be completed by the next
                // read.
                System.Buffer.BlockCopy(buffer, consumed, buffer, 0, filled - consumed);
                filled -= consumed;
            }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.ObjectDisposedException || ex is System.InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Stderr of the encode pass: picks up the progress values (time, fps, drops, speed); any other line without '='
    /// is taken as an error and logged.
    /// </summary>
    private void PumpProgress(System.Diagnostics.Process target)
    {
        try
        {
            while (true)
            {
                // ReadLine returns null when stderr closes, which ends the loop.
                string text = target.StandardError.ReadLine();
                if (text is null)
                {
                    break;
                }
                if (text.StartsWith(Resources.FormatStrings.byK(), System.StringComparison.Ordinal))
                {
                    // The value is in microseconds, and only 0 < value < 31,536,000,000,000 (365
                    // days) is accepted; for example, 2500000 becomes 2.5 s.
                    if (long.TryParse(text.AsSpan(Resources.FormatStrings.byK().Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out long microseconds) && microseconds > 0 && microseconds < 31536000000000L)
                    {
                        StreamSeconds = (double)microseconds / 1000000.0;
                    }
                }
                else if (text.StartsWith(Resources.FormatStrings.bXH(), System.StringComparison.Ordinal))
                {
                    if (double.TryParse(text.AsSpan(Resources.FormatStrings.bXH().Length), NumberStyles.Float, CultureInfo.InvariantCulture, out double framesPerSecond))
                    {
                        Fps = framesPerSecond;
                    }
                }
                else if (text.StartsWith(Resources.FormatStrings.byk(), System.StringComparison.Ordinal))
                {
                    if (long.TryParse(text.AsSpan(Resources.FormatStrings.byk().Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out long dropped))
                    {
                        DroppedFrames = dropped;
                    }
                }
                else if (text.StartsWith(Resources.FormatStrings.byL(), System.StringComparison.Ordinal))
                {
                    // Trailing 'x' and spaces are trimmed, so "1.02x" parses as 1.02.
                    if (double.TryParse(text.Substring(Resources.FormatStrings.byL().Length).TrimEnd('x', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out double factor))
                    {
                        Speed = factor;
                    }
                }
                else if (text.Length > 0 && !text.Contains('=', System.StringComparison.Ordinal) && !text.StartsWith(Resources.FormatStrings.byl(), System.StringComparison.Ordinal))
                {
                    LastError = ((text.Length > 200) ? text.Substring(0, 200) : text);
                    log(Resources.FormatStrings.byM(), LastError);
                }
            }
        }
        catch (System.Exception ex) when (ex is System.IO.IOException || ex is System.ObjectDisposedException || ex is System.InvalidOperationException)
        {
        }
    }
}
