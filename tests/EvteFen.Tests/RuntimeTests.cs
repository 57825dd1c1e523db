/*
 * Exercises runtime, capture, recording and styling helpers, several against the real system: a
 * shell script found through PATH, LibVLC playback, a FIFO, /proc and signals sent to a child
 * process, so those tests need a Linux host with sh and sleep. Each test makes its own temporary
 * folders, and the PATH change is undone in a finally block.
 */
using System.Diagnostics;
using App.Completions;
using App.Layout;
using App.Recording;
using App.Runtime;
using Capture;
using ClockSkew;
using EvteFen.Desktop.Models;
using App.Styling;

namespace EvteFen.Tests;

// Jobs of the 002 and 003 libraries.
public class RuntimeTests
{
    [Fact]
    public void TokenHelper_NonceAndTolerance()
    {
        // The nonce has 24 characters and no '=' padding; nine minutes ahead is within tolerance,
        // eleven minutes back is not.
        var nonce = TokenHelper.CreateNonce();
        Assert.Equal(24, nonce.Length);
        Assert.DoesNotContain('=', nonce);
        Assert.True(TokenHelper.IsWithinTolerance(DateTimeOffset.UtcNow.AddMinutes(9)));
        Assert.False(TokenHelper.IsWithinTolerance(DateTimeOffset.UtcNow.AddMinutes(-11)));
    }

    [Fact] // a reading is wrong from five minutes either way, or outside the certificate
    public void ClockStatus_IsWrongFromFiveMinutes()
    {
        var now = DateTimeOffset.UtcNow;
        // Exactly −5 minutes is already wrong while 4.9 is not; with no offset, the status is
        // wrong when the last flag is set and right when it is not.
        Assert.True(new ClockStatus(TimeSpan.FromMinutes(-5), now, now, false).IsWrong);
        Assert.False(new ClockStatus(TimeSpan.FromMinutes(4.9), now, now, false).IsWrong);
        Assert.False(new ClockStatus(null, now, null, false).IsWrong);
        Assert.True(new ClockStatus(null, now, null, true).IsWrong);
    }

    [Fact] // playlist links are recognised, and yt-dlp's first address is the redirect
    public async Task PlaylistExtractor_ChecksLinksAndResolvesThroughYtDlp()
    {
        // Surrounding spaces are ignored; the short-link host and an ftp address are refused, a
        // .m3u8 address is accepted.
        Assert.True(PlaylistExtractor.IsSupportedUrl(" https://www.youtube.com/watch?v=x "));
        Assert.False(PlaylistExtractor.IsSupportedUrl("https://youtu.be/x"));
        Assert.True(PlaylistExtractor.IsSupportedUrl("https://cdn.example/a/index.m3u8"));
        Assert.False(PlaylistExtractor.IsSupportedUrl("ftp://cdn.example/playlist"));

        var folder = Directory.CreateTempSubdirectory().FullName;
        var tool = Path.Combine(folder, "yt-dlp");
        // The script named yt-dlp prints one line of two fields split by a control character, and
        // the resolver must return the address in the second; it gets owner execute permission,
        // and its folder goes to the front of PATH so it is found first.
        File.WriteAllText(tool, "#!/bin/sh\nprintf 'abc\\037https://resolved.example/watch?v=1\\n'\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", folder + ":" + path);
        try
        {
            EvteFen.Desktop.ServiceRegistry.Register();
            var resolved = await new PlaylistExtractor().ResolveRedirectAsync(new Uri("https://site.example/list"));
            Assert.Equal(new Uri("https://resolved.example/watch?v=1"), resolved);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void SequenceFormatter_LayoutDurationIsTheSequenceLength()
    {
        var layout = new ClipSequence([("a", new FrameSpan(0, 40, 20)), ("b", new FrameSpan(0, 60, 20))], [(0, 0)], 20);
        // 40 + 60 frames at 20 fps is 100 frames, 5 seconds.
        Assert.Equal(TimeSpan.FromSeconds(5), SequenceFormatter.LayoutDuration(new SequenceRenderRequest(layout)));
    }

    [Fact] // keys are derived, sealed bytes and JSON come back, and another purpose or key is refused
    public void Sealing_SealsAndUnseals()
    {
        // Derivation repeats for the same name and secret and differs for another secret; another
        // purpose or a new key unseals to null; NormalizeText trims, lowercases and folds the
        // full-width letter, so " Ｂob " becomes "bob".
        var keys = Sealing.DeriveKeys("Ｂob ", "secret");
        Assert.Equal(keys.WrapKey, Sealing.DeriveKeys("Ｂob ", "secret").WrapKey);
        Assert.NotEqual(keys.WrapKey, Sealing.DeriveKeys("Ｂob ", "other").WrapKey);
        var sealedValue = Sealing.SealBytes(keys.WrapKey, [1, 2, 3], "notes");
        Assert.Equal([1, 2, 3], Sealing.UnsealBytes(keys.WrapKey, sealedValue, "notes"));
        Assert.Null(Sealing.UnsealBytes(keys.WrapKey, sealedValue, "photos"));
        Assert.Null(Sealing.UnsealBytes(Sealing.GenerateKey(), sealedValue, "notes"));
        var json = Sealing.SealJson(keys.WrapKey, new[] { "a", "b" }, "list");
        Assert.Equal(["a", "b"], Sealing.UnsealJson<string[]>(keys.WrapKey, json, "list"));
        Assert.Equal("bob", Sealing.NormalizeText(" Ｂob "));
        Assert.Equal(22, Sealing.GenerateToken().Length);
        Assert.Equal(Sealing.ComputeDigest("x"), Sealing.ComputeDigest("x"));
    }

    [Fact]
    public void RecordingModels_PictureAndCapabilities()
    {
        // A camera-only source has a picture but no screen; switching to Window gives it one.
        var settings = new RecordingSettings(RecordingSource.CameraOnly, "", "", "", "", 0, 0, 0, 0, false, 720, 30,
            RecordingQuality.Standard, RecordingEncoder.Automatic, false, "", "", false, "", false, "", 0, false, []);
        Assert.False(settings.HasScreen);
        Assert.True(settings.HasPicture);
        Assert.True((settings with { Source = RecordingSource.Window }).HasScreen);
        var empty = CaptureCapabilities.Empty("no portal");
        Assert.Equal(("no portal", 0), (empty.Problem, empty.Displays.Count));
        // A 2×2 BGRA frame has a stride of 2 pixels × 4 bytes = 8, so 16 bytes hold it.
        var frame = VideoFrame.FromBgra(new byte[16], 2, 2, 8, true);
        Assert.Equal((2, 2, 8, true), (frame.Width, frame.Height, frame.Stride, frame.IsCamera));
    }

    [Fact] // a WAV tone fed to the player on LibVLC reaches the playing state
    public async Task VlcPlayer_PlaysAFedStream()
    {
        using var player = new Capture2.VlcPlayer();
        // Any reported error fails the test; the 60 s tone at 8 kHz is 480,000 samples, 960,000
        // data bytes, fed as one frame while muted.
        Assert.True(player.Start((_, detail) => Assert.Fail(detail)));
        const int rate = 8000, seconds = 60;
        var wav = new MemoryStream();
        using (var writer = new BinaryWriter(wav, System.Text.Encoding.ASCII, leaveOpen: true))
        {
            writer.Write("RIFF"u8); writer.Write(36 + rate * 2 * seconds); writer.Write("WAVEfmt "u8);
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
            writer.Write("data"u8); writer.Write(rate * 2 * seconds);
            for (int i = 0; i < rate * seconds; i++) writer.Write((short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / rate)));
        }
        player.FeedFrame(wav.ToArray());
        player.Muted = true;
        // The private LibVLC player is read by reflection and its state polled up to 200 × 100 ms,
        // 20 s.
        var vlc = (LibVLCSharp.Shared.MediaPlayer)typeof(Capture2.VlcPlayer).GetField("player", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(player)!;
        for (int wait = 0; wait < 200 && vlc.State != LibVLCSharp.Shared.VLCState.Playing; wait++) await Task.Delay(100);
        Assert.Equal(LibVLCSharp.Shared.VLCState.Playing, vlc.State);
    }

    [Fact] // a file that grows is copied into the FIFO, to its end after Close
    public async Task NamedPipe_CopiesAGrowingFileIntoAFifo()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var source = Path.Combine(folder, "recording.ts");
        var fifo = Path.Combine(folder, "sound.fifo");
        await File.WriteAllBytesAsync(source, [1, 2, 3]);
        var pipe = NamedPipe.Create(source, fifo, (_, _) => { })!;
        // The reader runs on its own task because opening a FIFO for reading blocks until a writer
        // opens it; after 200 ms two bytes are appended, and Close lets the copy reach the file's
        // end, so all five arrive within ten seconds.
        var reading = Task.Run(() => File.ReadAllBytes(fifo));
        await Task.Delay(200);
        await using (var more = new FileStream(source, FileMode.Append))
        {
            more.Write([4, 5]);
        }
        pipe.Close();
        Assert.Equal([1, 2, 3, 4, 5], await reading.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact] // a bundled tool wins over one on the search path, and a missing one is not found
    public void ExternalToolLocator_FindsBundledAndInstalledTools()
    {
        var locator = new ExternalToolLocator();
        // sh is found on the search path; a missing tool gives false and an empty string; a file
        // placed in the app folder without execute permission is preferred and has owner execute
        // after resolving; an explicit path comes back as given.
        Assert.True(locator.TryResolve("sh", null!, out var sh));
        Assert.True(File.Exists(sh));
        Assert.False(locator.TryResolve("no-such-tool-here", null!, out var missing));
        Assert.Equal(string.Empty, missing);

        Directory.CreateDirectory(StreamCaptureService.AppPaths.Directory);
        var bundled = Path.Combine(StreamCaptureService.AppPaths.Directory, "evtefen-test-tool");
        File.WriteAllText(bundled, "#!/bin/sh\n");
        Assert.True(locator.TryResolve("evtefen-test-tool", null!, out var found));
        Assert.Equal(bundled, found);
        Assert.True(File.GetUnixFileMode(found).HasFlag(UnixFileMode.UserExecute));
        Assert.True(locator.TryResolve("anything", bundled, out var given));
        Assert.Equal(bundled, given);
    }

    [Fact]
    public void ProcessSignals_StopsAndResumesAChild()
    {
        // The sleep child is stopped and shows state T, is resumed, and once killed and reaped
        // cannot be suspended.
        using var child = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false })!;
        try
        {
            Assert.True(ProcessSignals.Suspend(child));
            Assert.Equal("T", ProcessState(child.Id));
            ProcessSignals.Resume(child);
            Assert.NotEqual("T", ProcessState(child.Id));
        }
        finally
        {
            child.Kill();
            child.WaitForExit();
        }
        Assert.False(ProcessSignals.Suspend(child));
    }

    private static string ProcessState(int pid)
    {
        for (int i = 0; i < 50; i++)
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            // The command name in parentheses may hold spaces, so the state is the field after the
            // last ')'.
            var state = stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[0];
            // R is retried up to 50 times, 20 ms apart, because a signalled process can briefly
            // still show as running; R is returned if it never changes.
            if (state != "R") return state;
            Thread.Sleep(20);
        }
        return "R";
    }
}
