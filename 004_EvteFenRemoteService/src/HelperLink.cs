using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace EvteFen.RemoteService;

/// <summary>
/// The helper in the console user's session: EvteFen.RemoteHelper.exe beside the service, which is not part
/// of this source. The service starts it as the signed-in user on that session's desktop, hands it a pipe
/// only SYSTEM and that user can open, and asks it one JSON line at a time; the answers to desktop,
/// capture, captureStop and input come from it.
/// </summary>
internal sealed class HelperLink : IDisposable
{
    public const string HelperFile = "EvteFen.RemoteHelper.exe";
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly NamedPipeServerStream _pipe;
    private readonly Process _process;
    private readonly StreamReader _reader;
    private readonly StreamWriter _writer;
    private readonly SemaphoreSlim _ask = new(1, 1);
    private volatile bool _broken;

    private HelperLink(uint session, NamedPipeServerStream pipe, Process process)
    {
        Session = session;
        _pipe = pipe;
        _process = process;
        _reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
        _writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true) { AutoFlush = true, NewLine = "\n" };
    }

    public uint Session { get; }

    /// <summary>The helper runs and its pipe works.</summary>
    public bool Alive => !_broken && _pipe.IsConnected && !_process.HasExited;

    /// <summary>Starts the helper in <paramref name="session"/> and waits until it has connected.</summary>
    public static async Task<HelperLink> StartAsync(uint session, CancellationToken cancellation)
    {
        string name = "evtefen-remote-helper-" + Guid.NewGuid().ToString("N");
        var pipe = NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            4096, 4096, SecureServer.Security(Native.ConsoleUserSid(session)));
        Process? process = null;
        try
        {
            process = StartAsUser(session, Path.Combine(AppContext.BaseDirectory, HelperFile), "--pipe " + name);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            timeout.CancelAfter(ConnectTimeout);
            await pipe.WaitForConnectionAsync(timeout.Token).ConfigureAwait(false);
            if (Native.PipeClientProcessId(pipe) != (uint)process.Id)
            {
                throw new InvalidOperationException("Another process connected to the helper pipe.");
            }
            return new HelperLink(session, pipe, process);
        }
        catch
        {
            pipe.Dispose();
            if (process is not null)
            {
                Kill(process);
            }
            throw;
        }
    }

    /// <summary>One request line and its answer, or null when the helper does not answer in time.</summary>
    public async Task<JsonDocument?> AskAsync(string request, TimeSpan timeout)
    {
        if (!await _ask.WaitAsync(timeout).ConfigureAwait(false))
        {
            return null;
        }

        try
        {
            using var cancel = new CancellationTokenSource(timeout);
            await _writer.WriteLineAsync(request.AsMemory(), cancel.Token).ConfigureAwait(false);
            var line = await _reader.ReadLineAsync(cancel.Token).ConfigureAwait(false);
            return line is null ? Broken() : JsonDocument.Parse(line);
        }
        catch (Exception error) when (error is IOException or OperationCanceledException or ObjectDisposedException or JsonException)
        {
            // A late answer would pair with the next request, so a helper that missed one is not asked again.
            return Broken();
        }
        finally
        {
            _ask.Release();
        }
    }

    private JsonDocument? Broken()
    {
        _broken = true;
        return null;
    }

    public void Dispose()
    {
        _broken = true;
        _pipe.Dispose();
        Kill(_process);
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.WaitForExit(TimeSpan.FromSeconds(2)))
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception)
        {
        }
        process.Dispose();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int Size;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public nint Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public nint Process, Thread;
        public int ProcessId, ThreadId;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(nint token, string application, StringBuilder commandLine, nint processAttributes,
        nint threadAttributes, bool inheritHandles, uint flags, nint environment, string directory, ref StartupInfo startup, out ProcessInformation information);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint environment, nint token, bool inherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint environment);

    private const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
    private const uint CREATE_NO_WINDOW = 0x08000000;

    /// <summary>Starts <paramref name="path"/> as the user signed in to <paramref name="session"/>, on that session's desktop.</summary>
    private static Process StartAsUser(uint session, string path, string arguments)
    {
        if (!Native.WTSQueryUserToken(session, out var token))
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "No user is signed in to the console session.");
        }

        nint environment = 0;
        try
        {
            CreateEnvironmentBlock(out environment, token, false);
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>(), Desktop = "winsta0\\default" };
            var commandLine = new StringBuilder("\"" + path + "\" " + arguments);
            if (!CreateProcessAsUserW(token, path, commandLine, 0, 0, false, CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, environment,
                    Path.GetDirectoryName(path)!, ref startup, out var information))
            {
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }

            try
            {
                return Process.GetProcessById(information.ProcessId);
            }
            finally
            {
                Native.CloseHandle(information.Thread);
                Native.CloseHandle(information.Process);
            }
        }
        finally
        {
            if (environment != 0)
            {
                DestroyEnvironmentBlock(environment);
            }
            Native.CloseHandle(token);
        }
    }
}
