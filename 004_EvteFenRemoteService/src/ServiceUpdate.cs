using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;

namespace EvteFen.RemoteService;

/// <summary>
/// Takes an update handed over by the desktop app. The handed-over copy must be signed like this
/// service and be newer. It is swapped in together with the media helper from the app, and a
/// helper process restarts the service. If the new service does not stay running, the previous
/// files are put back and the service is started again.
/// </summary>
internal static class ServiceUpdate
{
    private const string UpdatePendingFile = "update-pending.txt";

    private const uint SC_MANAGER_CONNECT = 1;
    private const uint SERVICE_QUERY_STATUS = 4;
    private const uint SERVICE_START = 16;
    private const uint SERVICE_STOP = 32;
    private const uint SERVICE_CONTROL_STOP = 1;
    private const uint SERVICE_STOPPED = 1;
    private const uint SERVICE_START_PENDING = 2;
    private const uint SERVICE_RUNNING = 4;

    /// <summary>Only one update at a time; once a restart is under way it stays set for the rest of
    /// the process.</summary>
    private static int _busy;

    /// <summary>
    /// How long a pending marker keeps the cleanup from removing the update's files.
    /// </summary>
    private static readonly TimeSpan MarkerLife = TimeSpan.FromMinutes(10);

    /// <summary>The folder the running service lives in.</summary>
    private static string Folder => Path.GetDirectoryName(Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "EvteFen.RemoteService.exe"))!;

    private static string Exe => Path.Combine(Folder, "EvteFen.RemoteService.exe");

    /// <summary>
    /// Checks the request, then updates in the background. Both paths must be fully qualified and
    /// name the service and the desktop app; the running service itself must be signed.
    /// </summary>
    public static Task<string> HandleAsync(System.Text.Json.JsonElement request, uint pid)
    {
        var path = Wire.Text(request, "path");
        var app = Wire.Text(request, "app");
        if (path == null || app == null || path.Length > 1024 || app.Length > 1024
            || !Path.IsPathFullyQualified(path)
            || !Path.IsPathFullyQualified(app)
            || !string.Equals(Path.GetFileName(path), "EvteFen.RemoteService.exe", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFileName(app), "EvteFen.Desktop.exe", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(Wire.Refused("bad-request"));
        }

        var own = Environment.ProcessPath is { } module ? Signer.Of(module) : null;
        if (own == null)
        {
            Log.Write("Service update refused.", "why=service-unsigned");
            return Task.FromResult(Wire.Refused("service-unsigned"));
        }

        return UpdateAsync(path, app, own, pid);
    }

    private static async Task<string> UpdateAsync(string path, string app, Signer own, uint pid)
    {
        // A second request while one is running, or once a restart is under way, is refused rather
        // than queued.
        if (Interlocked.Exchange(ref _busy, 1) == 1)
        {
            return Wire.Refused("busy");
        }

        var restarting = false;
        try
        {
            var (result, restart) = await Task.Run(() => Run(path, app, own, pid)).ConfigureAwait(false);
            // On a restart the busy flag stays set, so no new update starts before the process
            // ends.
            restarting = restart;
            if (restart)
            {
                // The answer is written first; only after a grace period does the service stop.
                _ = Task.Run(async () => { await Task.Delay(1500).ConfigureAwait(false); ServiceHost.RequestStop(); });
            }

            return result;
        }
        finally
        {
            // Every other outcome, including an exception from the update, frees the flag for the
            // next request.
            if (!restarting)
            {
                Volatile.Write(ref _busy, 0);
            }
        }
    }

    private static (string Response, bool Restarting) Run(string path, string app, Signer own, uint pid)
    {
        var copy = Exe + ".new";
        var ffmpegCopy = Path.Combine(Folder, "ffmpeg.exe.new");
        try
        {
            // A leftover copy from an earlier attempt is cleared before the handed-over file is
            // copied.
            Delete(copy);
            // Checks run on a private copy in the service folder, so the file that is checked is
            // the file that is installed.
            File.Copy(path, copy, overwrite: true);
            if (Refusal(copy, own) is { } refusal)
            {
                Delete(copy);
                Log.Write("Service update refused.", $"pid={pid};why={refusal}");
                return (Wire.Refused(refusal), false);
            }

            // Read from the copy that passed the checks, only for the answer and the log.
            var version = FileVersionInfo.GetVersionInfo(copy).ProductVersion ?? string.Empty;
            if (PrepareFfmpeg(app, own, ffmpegCopy) is { } ffmpegRefusal)
            {
                Delete(copy);
                Delete(ffmpegCopy);
                Log.Write("Service update refused.", $"pid={pid};why={ffmpegRefusal}");
                return (Wire.Refused(ffmpegRefusal), false);
            }
            // PrepareFfmpeg removes its copy when the helper is unchanged, so an existing copy
            // means the helper is replaced.
            var useFfmpeg = File.Exists(ffmpegCopy);

            // The marker is written before the first rename and removed last; the backups are not
            // deleted until the replacement has actually run.
            File.WriteAllText(Path.Combine(Folder, UpdatePendingFile), DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            var installedFfmpeg = Path.Combine(Folder, "ffmpeg.exe");
            if (useFfmpeg)
            {
                // An installed helper is kept as a backup; if the new one cannot be moved in, the
                // backup goes back before the error reaches the outer handler.
                if (File.Exists(installedFfmpeg))
                {
                    File.Move(installedFfmpeg, installedFfmpeg + ".old", overwrite: true);
                }
                else
                {
                    Delete(installedFfmpeg + ".old");
                }
                try
                {
                    File.Move(ffmpegCopy, installedFfmpeg);
                }
                catch (Exception)
                {
                    if (File.Exists(installedFfmpeg + ".old"))
                    {
                        File.Move(installedFfmpeg + ".old", installedFfmpeg, overwrite: true);
                    }
                    throw;
                }
            }
            try
            {
                // The running executable can be renamed but not overwritten, so it is moved aside
                // before the new copy takes its name.
                File.Move(Exe, Exe + ".old", overwrite: true);
                try
                {
                    File.Move(copy, Exe);
                }
                catch (Exception)
                {
                    // Puts the backup back if the new copy could not take its place.
                    File.Move(Exe + ".old", Exe, overwrite: true);
                    throw;
                }

                var start = new System.Diagnostics.ProcessStartInfo(Exe) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Folder };
                // The new executable is started as the restarter and is given this process's id so
                // it can wait for this process to exit.
                start.ArgumentList.Add("--restart-service");
                start.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
                using var process = System.Diagnostics.Process.Start(start) ?? throw new InvalidOperationException("The restarter did not start.");
                // The restarter is not waited for; it outlives this process.
            }
            catch (Exception)
            {
                // The new files may already be in place; the backups are moved back.
                if (File.Exists(Exe + ".old"))
                {
                    // The new executable is kept as .failed rather than deleted, and the backup
                    // takes its name again.
                    TryMove(Exe, Exe + ".failed");
                    TryMove(Exe + ".old", Exe);
                }

                if (useFfmpeg)
                {
                    TryMove(installedFfmpeg + ".old", installedFfmpeg);
                }

                // With the old files back there is no update in progress, so cleanup may remove
                // leftovers at once.
                Delete(Path.Combine(Folder, UpdatePendingFile));
                throw;
            }

            // Program.Version is still the old version here because this process has not
            // restarted.
            Log.Write("Service update installed, restarting.", $"pid={pid};from={Program.Version};to={version};ffmpeg={(useFfmpeg ? "replaced" : "same")}");
            return (Wire.Object(w =>
            {
                w.WriteBoolean("ok", true);
                w.WriteBoolean("restarting", true);
                w.WriteString("version", version);
            }), true);
        }
        catch (Exception failure)
        {
            // A failure before the swap leaves copies behind; both are removed, and a missing file
            // is ignored.
            Delete(copy);
            Delete(ffmpegCopy);
            Log.Write("Service update failed.", $"pid={pid};error={failure.GetType().Name}");
            return (Wire.Refused("failed"), false);
        }
    }

    /// <summary>Why the copy is refused, or null: it must be signed like this service, be the
    /// service and be newer.</summary>
    private static string? Refusal(string copy, Signer own)
    {
        // Records compare by value, so the signer must match in common name, organization and
        // country.
        var owner = Signer.Of(copy);
        if (owner == null || owner != own)
        {
            return "not-signed-like-service";
        }

        var version = FileVersionInfo.GetVersionInfo(copy);
        // The copy must name the service as its original file; any other file signed by the same
        // signer is refused.
        if (!string.Equals(version.OriginalFilename, "EvteFen.RemoteService.dll", StringComparison.OrdinalIgnoreCase))
        {
            return "not-the-service";
        }

        if (!App.Remote.VersionComparer.IsNewerThan(version.ProductVersion ?? string.Empty, Program.Version))
        {
            return "not-newer";
        }

        return null;
    }

    /// <summary>
    /// Takes the media helper out of the desktop app, which must be signed like this service. When
    /// the helper is the same as the installed one, no new copy is left behind.
    /// </summary>
    private static string? PrepareFfmpeg(string app, Signer own, string destination)
    {
        Delete(destination);
        // Only the x64 bundle entry is read.
        var rid = "win-x64";
        var priorPayload = "media/" + rid + "/brinofen-media-core.exe";
        var appCopy = Path.Combine(Folder, "app-check.exe");
        try
        {
            Delete(appCopy);
            // The app is checked on a copy in the service folder, so the file whose signature is
            // checked is the file the helper is read from.
            File.Copy(app, appCopy, overwrite: true);
            if (Signer.Of(appCopy) is not { } appOwner || appOwner != own)
            {
                return "app-not-signed-like-service";
            }

            using (var source = new FileStream(appCopy, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            {
                if (!BundleFile.TryCopy(source, priorPayload, destination))
                {
                    return "no-ffmpeg-in-app";
                }
            }

            var current = Path.Combine(Folder, "ffmpeg.exe");
            // Equal SHA-256 hashes mean the helper is unchanged, so only the service executable is
            // swapped.
            if (File.Exists(current) && HashOf(current).AsSpan().SequenceEqual(HashOf(destination)))
            {
                Delete(destination);
            }
            return null;
        }
        finally
        {
            Delete(appCopy);
        }
    }

    /// <summary>
    /// The helper's body: waits for the old process to leave, starts the service and watches it. If
    /// it does not stay up, the previous files are put back and the service is started again.
    /// Returns 0 when updated, 1 when the old service is back and running, 2 when it is not running.
    /// </summary>
    public static int Restart(uint oldPid)
    {
        try
        {
            using var old = System.Diagnostics.Process.GetProcessById((int)oldPid);
            // Waits at most 60 seconds, then goes on even if the old process is still there.
            old.WaitForExit(TimeSpan.FromSeconds(60));
        }
        catch (ArgumentException)
        {
            // The old process left before the helper looked; nothing to wait for.
        }
        catch (InvalidOperationException)
        {
            // Same: it has already gone.
        }

        var exeFfmpeg = Path.Combine(Folder, "ffmpeg.exe");
        // On success the backups and the marker are removed only now, after the new service has
        // stayed up.
        if (StartAndWatch())
        {
            Delete(Exe + ".old");
            Delete(Exe + ".failed");
            Delete(exeFfmpeg + ".old");
            Delete(Path.Combine(Folder, UpdatePendingFile));
            Log.Write("Service update restarted.", "version=" + Program.Version);
            return 0;
        }

        // The new service did not stay up: put the old one back.
        Log.Write("Service update did not start, putting the old service back.", "version=" + Program.Version);
        // Makes sure a flapping new service is stopped before its files are moved.
        StopService();
        if (File.Exists(Exe + ".old"))
        {
            // Skipped when there is no backup, so the running file is never renamed without a
            // replacement.
            TryMove(Exe, Exe + ".failed");
            TryMove(Exe + ".old", Exe);
        }

        if (File.Exists(exeFfmpeg + ".old"))
        {
            TryMove(exeFfmpeg + ".old", exeFfmpeg);
        }

        // The marker is removed before the old service starts, so the old service's cleanup at
        // startup is not held back.
        Delete(Path.Combine(Folder, UpdatePendingFile));
        var restored = StartAndWatch();
        Log.Write("Old service put back.", restored ? "outcome=running" : "outcome=not-running");
        return restored ? 1 : 2;
    }

    /// <summary>
    /// Removes leftover update files, unless a recent pending marker says an update is in progress.
    /// </summary>
    public static void CleanUpAfterUpdate()
    {
        try
        {
            var marker = Path.Combine(Folder, UpdatePendingFile);
            // A marker younger than ten minutes means an update may be mid-swap; its backups must
            // survive until the restarter decides.
            if (File.Exists(marker) && DateTime.UtcNow - File.GetLastWriteTimeUtc(marker) < MarkerLife)
            {
                return;
            }

            foreach (var name in new[] { "EvteFen.RemoteService.exe.old", "EvteFen.RemoteService.exe.failed", "EvteFen.RemoteService.exe.new", "ffmpeg.exe.old", "ffmpeg.exe.new", "app-check.exe", UpdatePendingFile })
            {
                Delete(Path.Combine(Folder, name));
            }
        }
        catch (Exception)
        {
            // Best effort: a leftover file is overwritten by the next update itself.
        }
    }

    /// <summary>
    /// Starts the service and reports true only once it has been running for five seconds in a row,
    /// so a service that flaps its status never looks like a successful update.
    /// </summary>
    private static bool StartAndWatch()
    {
        var manager = Native.OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
        if (manager == 0)
        {
            return false;
        }

        try
        {
            var service = Native.OpenServiceW(manager, "EvteFenRemoteAccess", SERVICE_START | SERVICE_QUERY_STATUS);
            if (service == 0)
            {
                return false;
            }

            try
            {
                var startedAt = Stopwatch.StartNew();
                // StartServiceW can fail while the old process is still leaving. Retries run once
                // a second for up to 30 seconds, and stop once the service is starting or running.
                while (startedAt.Elapsed < TimeSpan.FromSeconds(30)
                    && !Native.StartServiceW(service, 0, 0)
                    && !(Native.QueryServiceStatus(service, out var startup)
                        && startup.CurrentState is SERVICE_START_PENDING or SERVICE_RUNNING))
                {
                    Thread.Sleep(1000);
                }

                // For its first 3 seconds a stopped status may still be the old instance, so
                // stopped counts as a failure only after that.
                var stableSince = Stopwatch.StartNew();
                TimeSpan? runningSince = null;
                // The whole wait ends 45 seconds after the first start attempt; a service not yet
                // stable by then counts as failed.
                while (startedAt.Elapsed < TimeSpan.FromSeconds(45))
                {
                    if (!Native.QueryServiceStatus(service, out var status))
                    {
                        return false;
                    }

                    if (status.CurrentState == SERVICE_RUNNING)
                    {
                        // The running streak starts at the first running sample. It must last 5
                        // seconds, so at a 250 ms poll that is about 20 samples in a row.
                        runningSince ??= startedAt.Elapsed;
                        if (startedAt.Elapsed - runningSince >= TimeSpan.FromSeconds(5))
                        {
                            return true;
                        }
                    }
                    else if (status.CurrentState == SERVICE_STOPPED && stableSince.Elapsed > TimeSpan.FromSeconds(3))
                    {
                        return false;
                    }
                    else
                    {
                        // Any state other than running or stopped breaks the streak, so the 5
                        // seconds start again.
                        runningSince = null;
                    }

                    Thread.Sleep(250);
                }

                return false;
            }
            finally
            {
                Native.CloseServiceHandle(service);
            }
        }
        finally
        {
            Native.CloseServiceHandle(manager);
        }
    }

    /// <summary>Stops the service and waits until it is really stopped, best effort.</summary>
    private static void StopService()
    {
        var manager = Native.OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
        if (manager == 0)
        {
            return;
        }

        try
        {
            var service = Native.OpenServiceW(manager, "EvteFenRemoteAccess", SERVICE_STOP | SERVICE_QUERY_STATUS);
            if (service == 0)
            {
                return;
            }

            try
            {
                Native.ControlService(service, SERVICE_CONTROL_STOP, out _);
                // Polls for up to 80 × 250 ms = 20 seconds, and ends early if the status query
                // fails.
                for (var i = 0; i < 80 && Native.QueryServiceStatus(service, out var status) && status.CurrentState != SERVICE_STOPPED; i++)
                {
                    Thread.Sleep(250);
                }
            }
            finally
            {
                Native.CloseServiceHandle(service);
            }
        }
        finally
        {
            Native.CloseServiceHandle(manager);
        }
    }

    private static byte[] HashOf(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return SHA256.HashData(stream);
    }

    private static void TryMove(string from, string to)
    {
        try
        {
            File.Move(from, to, overwrite: true);
        }
        catch (Exception failure)
        {
            Log.Write("Service update could not move a file.", failure.GetType().Name);
        }
    }

    private static void Delete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Best effort.
        }
    }
}
