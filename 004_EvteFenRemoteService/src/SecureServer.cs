using System.Globalization;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace EvteFen.RemoteService;

/// <summary>
/// The secure-desktop pipe, served by the SYSTEM service. The pipe ACL admits the console user; a
/// client also has to run in the console session as that user and be signed like the service.
///
/// Two things ride here:
///   input, which while a UAC prompt is shown is only played with a proof checked by <c>UacGate</c>.
///   capture, which the helper in the active session starts.
/// </summary>
internal sealed partial class SecureServer : IDisposable
{
    private static readonly TimeSpan HelperIdle = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan HelperAnswer = TimeSpan.FromSeconds(10);

    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _helperLock = new(1, 1);
    private readonly object _sync = new();
    private readonly UacGate _uac = new();
    private readonly InputLog _inputLog = new();
    private HelperLink _helper;
    private Timer _idle;
    private int _clients;
    private uint _captureOwner;

    /// <summary>The service binary's own signature, the rule a peer has to satisfy.</summary>
    private readonly Signer _own = Environment.ProcessPath is { } self ? Signer.Of(self) : null;

    public void Start()
    {
        Log.Write("Service signature.", _own is null
            ? "outcome=unsigned (every client is refused)"
            : "outcome=signed");
        Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            NamedPipeServerStream pipe = null;
            try
            {
                // re-taken on every cycle: a new sign-in changes the user the ACL grants
                uint session = Native.WTSGetActiveConsoleSessionId();
                // The pipe is rebuilt on each cycle with the current console user's SID; up to 8
                // instances may exist at once.
                pipe = NamedPipeServerStreamAcl.Create("evtefen-remote-secure", PipeDirection.InOut,
                    8, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous, 4096, 4096,
                    Security(Native.ConsoleUserSid(session)));
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);

                // The local is cleared once ownership passes to ServeAsync, so the catch blocks
                // below never dispose a connected pipe.
                var connected = pipe;
                pipe = null;
                _ = Task.Run(() => ServeAsync(connected));
            }
            catch (OperationCanceledException)
            {
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                pipe?.Dispose();
                Log.Write("The pipe could not take a connection.", ex.GetType().Name + ": " + ex.Message);
                // A one-second pause after a failure keeps a persistent error, such as ACL
                // creation failing, from spinning the loop.
                try { await Task.Delay(1000, _stop.Token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// The ACL of the remote pipes: SYSTEM owns the pipe and gets everything, the user read access
    /// and, with <paramref name="userWrites"/>, the right to write data. <paramref name="userSid"/>
    /// <c>null</c> keeps system-only.
    /// </summary>
    internal static PipeSecurity Security(string userSid, bool userWrites = true)
    {
        var acl = new PipeSecurity();
        // SYSTEM has to own what it creates, or the service's own rights could be argued away
        acl.SetOwner(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null));
        acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, AccessControlType.Allow));
        if (userSid is not null)
        {
            PipeAccessRights rights = PipeAccessRights.Read | PipeAccessRights.Synchronize
                | (userWrites ? PipeAccessRights.WriteData : 0);
            acl.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(userSid), rights, AccessControlType.Allow));
        }
        return acl;
    }

    /// <summary>
    /// Admission of a client process: it has to run in the session that currently owns the console,
    /// as the console user, from an image signed exactly like the service. <c>null</c> admits,
    /// anything else names the reason for the refusal.
    /// </summary>
    private string Admits(uint pid)
    {
        uint console = Native.WTSGetActiveConsoleSessionId();
        // uint.MaxValue is the session id returned when no session is attached to the console.
        if (console == uint.MaxValue) return "no-console";
        if (!Native.ProcessIdToSessionId(pid, out uint session) || session != console)
            return "not-console-session";
        string user = Native.ConsoleUserSid(console);
        // The SID comparison ignores case; a console without a user refuses every client.
        if (user is null || !string.Equals(user, Native.ProcessUserSid(pid), StringComparison.OrdinalIgnoreCase))
            return "not-console-user";
        // An unsigned service admits nobody, since there is no signature to match.
        if (_own is null) return "service-unsigned";
        string image = Native.ProcessImage(pid);
        // The peer's signer has to equal the service's own; an unreadable image path refuses.
        if (image is null || Signer.Of(image) != _own) return "not-signed-like-service";
        return null;
    }

    /// <summary>Command in, answer out; anything else is refused, so a failed check is access denied.</summary>
    private async Task<string> HandleAsync(string line, uint pid)
    {
        JsonDocument document;
        try { document = JsonDocument.Parse(line); }
        catch (JsonException) { return Wire.Refused("bad-request"); }

        using (document)
        {
            JsonElement root = document.RootElement;
            // fresh per line: a session change during a long service connection takes effect here
            uint session = Native.WTSGetActiveConsoleSessionId();
            switch (Wire.Text(root, "cmd"))
            {
                case "hello":
                    return Wire.Object(w => { w.WriteBoolean("ok", true); w.WriteString("version", Program.Version); });

                case "status": // only the console user reaches this (the pipe ACL above)
                {
                    var answer = await AskHelperAsync(session, Wire.Object(w => w.WriteString("cmd", "desktop")))
                        .ConfigureAwait(false);
                    try
                    {
                        if (answer is null || !Wire.Flag(answer.RootElement, "ok")) return Wire.Refused("helper");

                        string desktop = Wire.Text(answer.RootElement, "desktop") ?? string.Empty;
                        bool winlogon = Native.LockScreenOnly(session, out bool uac);
                        return Wire.Object(w =>
                        {
                            w.WriteBoolean("ok", true);
                            w.WriteString("desktop", desktop);
                            // lockScreen needs both the session check and the helper reporting the
                            // Winlogon desktop; either alone gives false.
                            w.WriteBoolean("lockScreen", winlogon && string.Equals(desktop, "Winlogon", StringComparison.OrdinalIgnoreCase));
                            w.WriteBoolean("uac", uac);
                            // elevated is reported only on the Default desktop, whatever the
                            // helper says on other desktops.
                            w.WriteBoolean("elevated", Wire.Flag(answer.RootElement, "elevated")
                                && string.Equals(desktop, "Default", StringComparison.OrdinalIgnoreCase));
                        });
                    }
                    finally { answer?.Dispose(); }
                }

                case "capture":
                {
                    long fps = Wire.Number(root, "fps", 30);
                    long maxWidth = Wire.Number(root, "maxWidth", 1920);
                    long maxHeight = Wire.Number(root, "maxHeight", 1080);
                    long bitrate = Wire.Number(root, "bitrate", 4_000_000);
                    // Range checks run before the helper is asked, so an out-of-range value never
                    // starts a helper; a missing value takes its default, e.g. fps 30.
                    if (fps is < 1 or > 60 || maxWidth is < 16 or > 16384 || maxHeight is < 16 or > 16384
                        || bitrate is < 100_000 or > 200_000_000)
                        return Wire.Refused("bad-request");

                    long display = Wire.Number(root, "display", 0);
                    string user = Native.ConsoleUserSid(session);
                    using var answer = await AskHelperAsync(session, Wire.Object(w =>
                    {
                        w.WriteString("cmd", "capture");
                        w.WriteNumber("display", display);
                        w.WriteNumber("maxWidth", maxWidth);
                        w.WriteNumber("maxHeight", maxHeight);
                        w.WriteNumber("fps", fps);
                        w.WriteNumber("bitrate", bitrate);
                        w.WriteNumber("clientPid", pid);
                        w.WriteString("user", user);
                    })).ConfigureAwait(false);

                    // When the helper refuses, its own "why" is passed on to the client, falling
                    // back to "capture" if it gave none; a missing answer is reported as "helper".
                    string capturePipe = answer is not null && Wire.Flag(answer.RootElement, "ok")
                        ? Wire.Text(answer.RootElement, "pipe")
                        : null;
                    if (capturePipe is null)
                        return Wire.Refused(answer is null ? "helper" : Wire.Text(answer.RootElement, "why") ?? "capture");

                    // The last successful capture request owns the capture; captureStop clears the
                    // owner only if it still holds the caller's pid.
                    Volatile.Write(ref _captureOwner, pid);
                    long width = Wire.Number(answer.RootElement, "width", 0);
                    long height = Wire.Number(answer.RootElement, "height", 0);
                    Log.Write("Capture started.",
                        string.Create(CultureInfo.InvariantCulture, $"pid={pid};size={width}x{height};fps={fps}"));
                    return Wire.Object(w =>
                    {
                        w.WriteBoolean("ok", true);
                        w.WriteString("pipe", "\\\\.\\pipe\\" + capturePipe);
                        w.WriteNumber("width", width);
                        w.WriteNumber("height", height);
                    });
                }

                case "captureStop":
                    // CompareExchange clears the owner only when it is this pid, so a client
                    // stopping late cannot wipe out a newer owner's claim; the stop request to the
                    // helper is still sent either way.
                    Interlocked.CompareExchange(ref _captureOwner, 0, pid);
                    await StopCaptureAsync().ConfigureAwait(false);
                    return Wire.Ok();

                case "input":
                    return await InputAsync(root, session).ConfigureAwait(false);

                case "uacInfo":
                    return _uac.Info();
                case "uacPake":
                    return _uac.Pake(root);
                case "uacPake2":
                    return _uac.Pake2(root);

                case "updateFrom":
                    return await ServiceUpdate.HandleAsync(root, pid).ConfigureAwait(false);

                case "sas": // the console's Ctrl+Alt+Del - this pipe runs as SYSTEM
                    // SendSAS is called from the SYSTEM service and is logged with the requesting
                    // pid.
                    Native.SendSAS(0);
                    Log.Write("Ctrl+Alt+Del sent.", "pid=" + pid);
                    return Wire.Ok();

                default:
                    return Wire.Refused("unknown");
            }
        }
    }

    /// <summary>
    /// One input command for the desktop that is current now. <c>mode=lock</c> while only the lock
    /// screen is current; while a UAC prompt is shown, input without a proof is refused. Every
    /// refusal is written into the input log.
    /// </summary>
    private async Task<string> InputAsync(JsonElement request, uint session)
    {
        string kind = Wire.Text(request, "kind");
        if (kind is not ("move" or "button" or "wheel" or "key" or "text"))
        {
            _inputLog.Refused("bad-request", "kind=" + (kind ?? string.Empty) + ";at=service");
            return Wire.Refused("bad-request");
        }
        bool proven = false;
        // A "uac" property that is present but null counts as no proof; any other non-object value
        // is refused as malformed rather than ignored.
        if (request.TryGetProperty("uac", out var proof) && proof.ValueKind != JsonValueKind.Null)
        {
            string rejection = proof.ValueKind == JsonValueKind.Object ? _uac.Verify(request, proof)
                                                                       : "uac-proof:malformed";
            if (rejection is not null)
            {
                _inputLog.Refused(rejection, "kind=" + kind + ";at=service");
                return Wire.Refused("uac-proof");
            }
            proven = true;
        }
        // Lock screen wins over everything and gives mode "lock". Otherwise input is refused only
        // while a UAC prompt is reported both by LockScreenOnly and by UacPromptShown and no proof
        // was given; a verified proof gives "proven", the rest "none".
        string mode = Native.LockScreenOnly(session, out bool uacShown) ? "lock"
            : (uacShown && !proven && Native.UacPromptShown(session)) ? null : (proven ? "proven" : "none");
        if (mode is null)
        {
            _inputLog.Refused("uac-proof", "kind=" + kind + ";proof=none;consent=yes;at=service");
            return Wire.Refused("uac-proof");
        }
        using var answer = await AskHelperAsync(session, Wire.Object(w =>
        {
            w.WriteString("cmd", "input");
            w.WriteString("mode", mode);
            w.WriteString("kind", kind);
            switch (kind)
            {
                case "move":
                    w.WriteNumber("x", Wire.Number(request, "x", 0));
                    w.WriteNumber("y", Wire.Number(request, "y", 0));
                    break;
                case "button":
                    w.WriteString("b", Wire.Text(request, "b") ?? string.Empty);
                    w.WriteBoolean("down", Wire.Flag(request, "down"));
                    break;
                case "wheel":
                    // Wheel deltas are clamped, so 50000 is sent as 12000 and -50000 as -12000.
                    w.WriteNumber("dx", Math.Clamp(Wire.Number(request, "dx", 0), -12000, 12000));
                    w.WriteNumber("dy", Math.Clamp(Wire.Number(request, "dy", 0), -12000, 12000));
                    break;
                case "key":
                    // Scan and virtual-key codes are masked to their low byte, so 0x1FF is sent as
                    // 0xFF; out-of-range values are cut rather than refused.
                    w.WriteNumber("scan", Wire.Number(request, "scan", 0) & 0xFF);
                    w.WriteNumber("vk", Wire.Number(request, "vk", 0) & 0xFF);
                    w.WriteBoolean("extended", Wire.Flag(request, "extended"));
                    w.WriteBoolean("down", Wire.Flag(request, "down"));
                    break;
                case "text":
                    var batch = Wire.Text(request, "text") ?? string.Empty;
                    // Text is cut to its first 64 UTF-16 units; a 100-character batch sends only
                    // 64 and still answers ok.
                    w.WriteString("text", batch.Length <= 64 ? batch : batch[..64]);
                    break;
            }
        })).ConfigureAwait(false);
        if (answer is null)
        {
            _inputLog.Refused("helper", "kind=" + kind + ";mode=" + mode + ";at=service");
            return Wire.Refused("helper");
        }
        if (Wire.Flag(answer.RootElement, "ok")) return Wire.Ok();

        string why = Wire.Text(answer.RootElement, "why") ?? "refused";
        _inputLog.Refused("helper:" + why, "kind=" + kind + ";mode=" + mode + ";at=service");
        return Wire.Refused(why);
    }


    /// <summary>
    /// Asks the running helper to stop the capture host; without a live helper there is nothing to stop.
    /// </summary>
    private async Task StopCaptureAsync()
    {
        // The helper reference is read under the main lock; a dead or missing helper means no
        // capture host is running.
        HelperLink link; lock (_sync) link = _helper;
        if (link is { Alive: true })
            using (await link.AskAsync(Wire.Object(w => w.WriteString("cmd", "captureStop")), HelperAnswer).ConfigureAwait(false)) { }
    }

    /// <summary>
    /// One request to the helper in the given session; a helper for another session is replaced.
    /// <c>null</c> when there is no console session or the helper does not start.
    /// </summary>
    private async Task<JsonDocument> AskHelperAsync(uint session, string request)
    {
        if (session == uint.MaxValue) return null;   // no console session at all
        HelperLink link = null;
        // The helper lock serialises starting and replacing the helper, so two requests cannot
        // both start one; it is released before the request itself is sent.
        await _helperLock.WaitAsync(_stop.Token).ConfigureAwait(false);
        try
        {
            lock (_sync)
            {
                // A helper is reused only if alive and in the requested session; any other one is
                // disposed before a new one starts.
                if (_helper is { Alive: true } alive && alive.Session == session) link = alive;
                else { _helper?.Dispose(); _helper = null; }
            }
            if (link is null)
            {
                try
                {
                    link = await HelperLink.StartAsync(session, _stop.Token).ConfigureAwait(false);
                    lock (_sync) _helper = link;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Log.Write("The helper did not start.", ex.GetType().Name + ": " + ex.Message);
                    return null;
                }
            }
        }
        finally { _helperLock.Release(); }

        // The ask runs outside both locks, so a slow helper answer (up to HelperAnswer, 10 s) does
        // not block other clients from reaching the helper.
        return await link.AskAsync(request, HelperAnswer).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the helper once no client is left. The helper lock is taken first and the count is
    /// re-checked under the main lock, so a client that connected meanwhile keeps it.
    /// </summary>
    private async Task StopHelperWhenIdleAsync()
    {
        // The helper lock is taken before the client count is read, so a start that is in progress
        // finishes first and its helper is not disposed underneath it.
        await _helperLock.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (_sync)
            {
                // Returning from inside the lock leaves the helper running and skips the log line.
                if (_clients > 0) return; // the grace period was used
                _helper?.Dispose();
                _helper = null;
            }
            Log.Write("Helper stopped (no client).", null);
        }
        finally { _helperLock.Release(); }
    }

    public void Dispose()
    {
        _stop.Cancel();
        lock (_sync) { _idle?.Dispose(); _helper?.Dispose(); _helper = null; }
    }
}
