/*
 * Exercises the media libraries on small inputs built inside each test: model fit and timing
 * estimates, subtitle writing, parsing, batching and search, overlay layout math, stream unit and
 * packet reassembly, sealed file encryption, model headers, frame and keyframe timing, container
 * readers and image sizing. Each test calls static helpers or a fresh instance and checks exact
 * values, so the tests share no state and can run in any order. The tests that touch disk each
 * create their own temporary folder.
 */
using System.Security.Cryptography;
using App.Layout;
using App.Meetings;
using App.ModelFit;
using App.Remote;
using App.Styling;

namespace EvteFen.Tests;

// Jobs of the 001 libraries for model fit, subtitles, remote overlays and streams, and media
// files; the rules they rest on grouped under each job.
public class MediaLibraryTests
{
    /// <summary>
    /// Builds a transcript segment from plain seconds so cue timings read as numbers;
    /// TimeSpan.FromSeconds keeps fractions such as 1.5 and 3661.25 down to the millisecond.
    /// </summary>
    private static TranscriptSegment Cue(double start, double end, string text) =>
        new(TimeSpan.FromSeconds(start), TimeSpan.FromSeconds(end), text);

    [Fact] // memory decides the verdict and disk space the download (detection substrings hidden)
    public void ModelFitEstimator_JudgesMemoryAndDisk()
    {
        var model = new ModelInfo("m", Level.Option0, "Model", "", "", "m.bin", 1_000_000_000, "", "", "", "", "", "", false, 3, 1, 4_000_000_000L);
        // Each with expression below copies this record with one field changed, so every assertion
        // isolates the single fact that moves the result.
        var roomy = new HardwareFacts { Is64BitProcess = true, TotalMemoryBytes = 32_000_000_000L, PhysicalCores = 8, HasAvx2 = true, FreeDiskBytes = 2_000_000_000 };
        Assert.NotEqual(Category.Option3, ModelFitEstimator.EstimateFit(model, roomy).Level);
        // Lowering memory to 4,000,000,000 bytes, the same value as the model record's last
        // argument, turns the verdict to Option3, while a 32-bit process gives Option4 even with
        // 32 GB of memory.
        Assert.Equal(Category.Option3, ModelFitEstimator.EstimateFit(model, roomy with { TotalMemoryBytes = 4_000_000_000L }).Level);
        Assert.Equal(Category.Option4, ModelFitEstimator.EstimateFit(model, roomy with { Is64BitProcess = false }).Level);
        Assert.True(ModelFitEstimator.HasDiskSpace(model, roomy));
        // 2,000,000,000 free bytes pass and 1,100,000,000 fail, so for this model the disk
        // threshold lies above 1.1 billion and at most 2 billion bytes.
        Assert.False(ModelFitEstimator.HasDiskSpace(model, roomy with { FreeDiskBytes = 1_100_000_000 }));
        BenchmarkMeasurement[] benchmark = [new BenchmarkMeasurement("M", 12, false, false)];
        var measured = ModelFitEstimator.EstimateFit(model, roomy, benchmark);
        // With a benchmark entry the estimate reports its 12 minutes per hour and marks itself
        // measured; for the next line, one hour of audio at 12 minutes per hour is 12 minutes, so
        // the expected 12.25 minutes leaves 15 seconds of startup.
        Assert.Equal((12.0, true), (measured.MinutesPerHour!.Value, measured.IsMeasured));
        // Text time follows the audio length at the measured minutes per hour, plus its startup.
        Assert.Equal(TimeSpan.FromMinutes(12.25), ModelFitEstimator.EstimateTotalTime(null!, model, 5000, TimeSpan.FromHours(1), roomy, benchmark));
    }

    [Fact] // SRT and WebVTT are written with their own time formats and read back
    public void SubtitleConverter_WritesSrtAndWebVtt()
    {
        // 3661.25 seconds is 1 hour, 1 minute and 1.25 seconds, so the second cue checks that
        // hours carry past 60 minutes and the fraction is written as 250 milliseconds.
        var srt = SubtitleConverter.ToSrt([Cue(1.5, 3, "Hello"), Cue(3661.25, 3662, "World")]);
        // Carriage returns are stripped first so the check holds whether the writer ends lines
        // with CRLF or LF; each block is the cue number, the timing line, then the text.
        Assert.Contains("1\n00:00:01,500 --> 00:00:03,000\nHello", srt.Replace("\r", ""));
        Assert.Contains("01:01:01,250 --> 01:01:02,000", srt);
        // WebVTT puts a period before the milliseconds where SRT uses a comma, and the note text
        // passed in appears as a NOTE block right after the header.
        var vtt = SubtitleConverter.ToWebVtt([Cue(1.5, 3, "Hello")], "Made here");
        Assert.StartsWith("WEBVTT\n\nNOTE\nMade here\n\n", vtt);
        Assert.Contains("00:00:01.500 --> 00:00:03.000", vtt);
        // Escaping turns < and & into entities while the italic tag survives, and its uppercase
        // opening tag comes out lowercase.
        Assert.Contains("\na &lt; b &amp; <i>c</i>\n", SubtitleConverter.ToWebVtt([Cue(0, 1, "a < b & <I>c</i>")], "n"));
        // A script saved with CRLF line ends reads back its cues; both non-breaking space forms in a tagged cue stay.
        Assert.Equal(["Hello", "World"], SubtitleConverter.Parse(srt.Replace("\n", "\r\n")).Select(s => s.Text));
        // The expected text has no italic tags, so parsing strips tags while decoding both &nbsp;
        // and &#160; to the same U+00A0 character.
        Assert.Equal("a\u00A0b\u00A0c", SubtitleConverter.Parse("1\n00:00:00,000 --> 00:00:01,000\n<i>a&nbsp;b&#160;c</i>\n").Single().Text);
    }

    [Fact] // lines are batched in order and each batch stays within its limits (prompts hidden)
    public void SubtitleTranslator_SplitsIntoBatches()
    {
        // Ten cues with a limit of 4 split as 4, 4 and 2 lines, so batches start at indexes 0, 4
        // and 8 and together hold all ten.
        var records = Enumerable.Range(0, 10).Select(i => Cue(i, i + 1, "line " + i)).ToList();
        var batches = SubtitleTranslator.SplitIntoBatches(records, maxLines: 4);
        Assert.Equal([0, 4, 8], batches.Select(b => b.Start));
        Assert.Equal(10, batches.Sum(b => b.Lines.Count));
        // A line limit of zero throws ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => SubtitleTranslator.SplitIntoBatches(records, maxLines: 0));
    }

    [Fact]
    public void TextSearch_FindsWordsInCues()
    {
        // The index holds three cues; the searches below find "lazy" in "LAZY" and "cafe" in
        // "Café", so matching ignores case and accents.
        var index = TextSearch.BuildIndex([Cue(0, 2, "The quick brown fox"), Cue(2, 4, "jumps over the LAZY dog"), Cue(4, 6, "Café au lait")]);
        // Search takes a result limit of 5 and reports the total number of matches through the out
        // parameter; the single match carries its cue's 2-second start.
        var matches = TextSearch.Search(index, "lazy", 5, out var count);
        Assert.Equal(1, count);
        Assert.Equal(TimeSpan.FromSeconds(2), matches.Single().Start);
        Assert.True(TextSearch.HasMatch(index, "cafe"));
        Assert.False(TextSearch.HasMatch(index, "cat"));
        // A one-letter query normalizes to an empty string.
        Assert.Equal(string.Empty, TextSearch.NormalizeQuery("A"));
    }

    [Fact] // label ranges meet halfway between close starts and pad wider gaps
    public void LabelSpacing_SpreadsLabelRanges()
    {
        // Starts 1.0 and 1.3 are close, so their shared border is the midpoint 1.15; the other
        // edges sit 0.2 from their start, giving ranges 0.8–1.15, 1.15–1.5 and 2.8–3.2.
        var (starts, ends) = LabelSpacing.SpreadPositions([1.0, 1.3, 3.0], 0, 10)!.Value;
        Assert.Equal([0.8, 1.15, 2.8], starts.Select(x => Math.Round(x, 6)));
        Assert.Equal([1.15, 1.5, 3.2], ends.Select(x => Math.Round(x, 6)));
        // A single value, and the pair 1.0 and −2, both give null.
        Assert.Null(LabelSpacing.SpreadPositions([1.0], 0, 10));
        Assert.Null(LabelSpacing.SpreadPositions([1.0, -2], 0, 10));
    }

    [Fact]
    public void LayoutCalculator_PlacesTheOverlay()
    {
        // On a 1920×1080 canvas the side column is 500 wide against the right edge (1420 + 500 =
        // 1920) and full height; the camera is inset 32 inside it, 436 wide (500 − 2 × 32) and 246
        // high.
        var side = LayoutCalculator.BuildLayout(1920, 1080, new Config { Layout = LayoutKind.SideColumn, Name = true, Chat = true });
        Assert.Equal(new Rect(1420, 0, 500, 1080), side.Column);
        Assert.Equal(new Rect(1452, 32, 436, 246), side.Camera);
        Assert.True(side.ChatInColumn);
        // The unknown layout value 99 shows no column; a 20% camera bubble is 384 wide, 20% of
        // 1920, and the round bubble's height equals its width.
        var bubble = LayoutCalculator.BuildLayout(1920, 1080, new Config { Layout = 99, CameraSizePercent = 20, CameraRound = true });
        Assert.False(bubble.Column.IsShown);
        Assert.Equal(384, bubble.Bubble.Width);
        Assert.Equal(bubble.Bubble.Width, bubble.Bubble.Height);
        // Fitting 4:3 into 1920×1080 keeps the full 1080 height and a width of 1440, centred with
        // (1920 − 1440) / 2 = 240 on the left.
        Assert.Equal((240.0, 0.0, 1440.0, 1080.0), LayoutMath.FitRect(1920, 1080, 4, 3, true));
        // Scaling 1920×1080 into a 1280 by 1280 box keeps the aspect ratio and gives 1280×720.
        Assert.Equal((1280, 720), LayoutMath.ScaleSize(1920, 1080, 1280, 1280, 0));
        // A point at x = −5 lies outside the 0..100 rectangle and maps to null.
        Assert.Null(LayoutMath.MapToNormalized(-5, 5, (0, 0, 100, 100)));
    }

    [Fact]
    public void TransportStreamParsing_UnitsAndPackets()
    {
        // The input holds two four-byte start codes, each followed by a shorter three-byte one, so
        // there are two groups of units.
        var nal = new NalUnitBuffer();
        nal.Append([0, 0, 0, 1, 9, 0xF0, 0, 0, 1, 0x65, 1, 2, 0, 0, 0, 1, 9, 0xF0, 0, 0, 1, 0x41]);
        // Only the first group comes back, flagged key: bytes from the first four-byte start code
        // up to the second one, which is 12 bytes; the second group has no start code after it to
        // end it, so a further read returns false.
        Assert.True(nal.TryReadUnit(out var unit, out var key));
        Assert.True(key);
        Assert.Equal(12, unit.Length);
        Assert.False(nal.TryReadUnit(out _, out _));

        // Builds a 12-byte header then the payload: flags in byte 0, a big-endian 32-bit id at
        // offset 4 and a big-endian 16-bit fragment index at offset 8, with bytes 1 to 3 and 10 to
        // 11 left zero.
        byte[] Packet(byte flags, uint id, ushort fragment, params byte[] payload)
        {
            var packet = new byte[12 + payload.Length];
            packet[0] = flags;
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), id);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(8), fragment);
            payload.CopyTo(packet, 12);
            return packet;
        }
        var reassembler = new PacketReassembler();
        // The first packet of id 7, flags 1 and fragment 0, returns null; the second, flags 2 and
        // fragment 1, returns the frame with both payloads joined in order, 1, 2 then 3, marked as
        // a key frame.
        Assert.Null(reassembler.PushPacket(Packet(1, 7, 0, 1, 2)));
        var frame = reassembler.PushPacket(Packet(2, 7, 1, 3))!.Value;
        Assert.Equal([1, 2, 3], frame.Bytes);
        Assert.True(frame.KeyFrame);
        // Fragment 1 of id 9 arrives with no fragment 0 before it, so nothing is returned and Gap
        // is set.
        Assert.Null(reassembler.PushPacket(Packet(2, 9, 1, 3)));
        Assert.True(reassembler.Gap);

        var parser = new TransportStreamParser();
        // A packet of PacketSize bytes that is zero apart from the 0x47 sync byte gives false from
        // Feed and reads PID 0.
        var packetBytes = new byte[TransportStreamParser.PacketSize];
        packetBytes[0] = 0x47;
        Assert.False(parser.Feed(packetBytes));
        Assert.Equal(0, TransportStreamParser.GetPid(packetBytes));
    }

    [Fact] // quality steps and stream keys (ingest URLs hidden)
    public void StreamTargets_QualityStepsAndKeys()
    {
        // An index of −1 gives 720/30/3000 and an index of 5 gives 1080/60/6000.
        Assert.Equal(new VideoQuality(720, 30, 3000), StreamTargets.GetQuality(-1));
        Assert.Equal(new VideoQuality(1080, 60, 6000), StreamTargets.GetQuality(5));
        // A key of letters, digits, an underscore and a hyphen passes; a five-character key and a
        // key with spaces are refused.
        Assert.True(StreamTargets.IsValidStreamKey("live_abc-123"));
        Assert.False(StreamTargets.IsValidStreamKey("short"));
        Assert.False(StreamTargets.IsValidStreamKey("has spaces in it"));
    }

    [Fact] // a sealed file reads back, and a changed block or another path is refused
    public void SealedFile_RoundTripAndTamper()
    {
        // The plaintext is one block plus 1000 bytes, so it spans two blocks and the last one is
        // partial.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(folder, "sealed.bin");
        var key = RandomNumberGenerator.GetBytes(32);
        var plain = RandomNumberGenerator.GetBytes(SealedFile.BlockSize + 1000);
        // The path string given on write must match on every open: opening with another path under
        // the same key fails authentication.
        SealedFile.EncryptStream(new MemoryStream(plain), plain.Length, path, key, "clips/a.mp4");
        // GetFileSize predicts the on-disk length from the plaintext length alone.
        Assert.Equal(SealedFile.GetFileSize(plain.Length), new FileInfo(path).Length);
        Assert.Equal(plain.Length, SealedFile.ReadPlaintextLength(path, plain.Length));

        // The authenticated reader is read through to the end, while OpenReader below seeks
        // straight into the second block at BlockSize + 10.
        using (var reader = SealedFile.OpenAuthenticatedReader(path, key, "clips/a.mp4"))
        {
            var back = new MemoryStream();
            reader.CopyTo(back);
            Assert.Equal(plain, back.ToArray());
        }
        using (var reader = SealedFile.OpenReader(path, key, "clips/a.mp4"))
        {
            reader.Position = SealedFile.BlockSize + 10;
            Assert.Equal(plain[SealedFile.BlockSize + 10], reader.ReadByte());
        }
        // The open and the first read are both inside the lambda, so the check passes whichever of
        // them throws.
        Assert.ThrowsAny<CryptographicException>(() => SealedFile.OpenAuthenticatedReader(path, key, "clips/b.mp4").ReadByte());

        var bytes = File.ReadAllBytes(path);
        // Flipping one bit at HeaderSize + NonceSize + 5 alters plaintext byte 5, as the unchecked
        // read at position 5 shows by returning plain[5] ^ 1.
        bytes[SealedFile.HeaderSize + SealedFile.NonceSize + 5] ^= 1;
        File.WriteAllBytes(path, bytes);
        // The authenticated reader refuses the changed block, while OpenReader still decrypts it
        // and the flipped bit shows through.
        Assert.ThrowsAny<CryptographicException>(() => SealedFile.OpenAuthenticatedReader(path, key, "clips/a.mp4").ReadByte());
        using var unchecked_ = SealedFile.OpenReader(path, key, "clips/a.mp4");
        unchecked_.Position = 5;
        Assert.Equal(plain[5] ^ 1, unchecked_.ReadByte());
    }

    [Fact] // the whisper model header gives its size rank
    public void WaveHeader_ReadsTheModelSize()
    {
        // Builds a 44-byte header: a four-byte value followed by ten little-endian 32-bit fields.
        var header = new byte[44];
        int[] fields = [51864, 1500, 384, 6, 4, 448, 384, 6, 4, 80];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(header, 0x67676D6C);
        for (int i = 0; i < fields.Length; i++) System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4 + i * 4), fields[i]);
        // These fields give Option1, and a three-byte stream gives Option0.
        Assert.Equal(Rank.Option1, WaveHeader.ReadFormat(new MemoryStream(header)));
        Assert.Equal(Rank.Option0, WaveHeader.ReadFormat(new MemoryStream([1, 2, 3])));
        // ResolveFormat ranks directly from four values; this combination gives Option9.
        Assert.Equal(Rank.Option9, WaveHeader.ResolveFormat(51866, 1280, 32, 128));
    }

    [Fact]
    public void Transitions_AndFrameSpans()
    {
        // At 25 fps a 2-second span from 1 s is 50 frames and reports 2 seconds.
        var span = FrameSpan.Create(start: 1, duration: 2, end: null, rate: 25);
        Assert.Equal((1.0, 50L), (span.Start, span.Frames!.Value));
        Assert.Equal(2, span.Seconds);
        // 1 + 0.5 = 1.5 falls halfway between frames 37 and 38 at 0.04 s each, and the expected
        // 1.52 is frame 38.
        Assert.Equal(1.52, FrameSpan.Create(1, null, 3, 25, offset: 0.5).Start, 6);
        // A 5-second duration at 2 fps limited to 2.5 seconds leaves 5 frames, which divided by
        // the rate gives 2.5.
        Assert.Equal(2.5, FrameSpan.Create(0, 5, null, 2, limit: 2.5).Frames!.Value / 2.0);
        // With neither duration nor end, Frames stays null.
        Assert.Null(FrameSpan.Create(0, null, null, 25).Frames);

        // Two 2-second clips of 50 frames at 25 fps; a 0.5-second overlap is 12.5 frames and comes
        // out as 12, or 0.48 s, so the joined length is 4 − 0.48 = 3.52 s.
        var clips = new[] { new FrameSpan(0, 50, 25), new FrameSpan(0, 50, 25) };
        var overlap = Transition.CreateOverlapping(0.5, clips)!;
        Assert.Equal(12, overlap.Frames);
        Assert.Equal(4 - 0.48, Transition.GetEffectiveDuration(clips, overlap), 6);
    }

    [Fact] // keyframes are interpolated and held at the ends (filter text hidden)
    public void KeyframeFilters_SampleBetweenKeys()
    {
        // The keys come out of time order. At 1.5 the weight is (1.5 − 1) / (3 − 1) = 0.25, giving
        // Dx 0 + 0.25 × 40 = 10 and Scale 1 + 0.25 × 1 = 1.25, so the key at 1 has a Scale of 1.
        Keyframe[] keys = [new(3, Dx: 40, Scale: 2), new(1, Dx: 0)];
        Assert.Equal(new Keyframe(1.5, Dx: 10, Scale: 1.25), KeyframeFilters.Sample(keys, 1.5));
        // Past the last key the values hold at Dx 40 and Scale 2, with the time set to the one
        // requested.
        Assert.Equal(new Keyframe(5, Dx: 40, Scale: 2), KeyframeFilters.Sample(keys, 5));
        // With no keys the sample keeps the requested time; Dx and Dy are zeroed before comparing,
        // so only the other fields must equal a bare keyframe at 2.
        Assert.Equal(new Keyframe(2), KeyframeFilters.Sample([], 2) with { Dx = 0, Dy = 0 });
    }

    [Fact]
    public void FrameGrid_AndSegmentMath()
    {
        // A grid from 0 at 25 has a frame every 0.04 s, so 0.03 snaps forward to 0.04 and back to
        // 0; with 0 as the second argument Create returns null.
        var grid = FrameGrid.Create(0, 25)!.Value;
        Assert.Equal(0.04, grid.SnapForward(0.03), 6);
        Assert.Equal(0.0, grid.SnapBack(0.03), 6);
        Assert.Null(FrameGrid.Create(0, 0));
        // The two segments 0–2 and 5–6 add up to 2 + 1 = 3, the expected kept length.
        var kept = SegmentMath.ComputeKeptLength(0, 10, new Segment(0, 10), [new Segment(0, 2), new Segment(5, 6)], 1);
        Assert.Equal(3, kept, 6);
    }

    [Fact] // what can't be joined says why, and leaves no output (box names partly hidden)
    public void Mp4Merger_RefusesWhatItCannotJoin()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var output = Path.Combine(folder, "out.mp4");
        // Empty input is refused with its reason text.
        Assert.False(Mp4Merger.TryMerge([], [], output, out var problem));
        Assert.Equal("There was nothing to join.", problem);
        var notMp4 = Path.Combine(folder, "a.mp4");
        // A 16-byte file holding one box typed free has no movie header; it is refused, the
        // message starts with the file name, and the output path still does not exist after both
        // refusals.
        File.WriteAllBytes(notMp4, [0, 0, 0, 16, (byte)'f', (byte)'r', (byte)'e', (byte)'e', 1, 2, 3, 4, 5, 6, 7, 8]);
        Assert.False(Mp4Merger.TryMerge([new(notMp4)], [], output, out problem));
        Assert.Equal("a.mp4: The file is not an MP4 with a movie header.", problem);
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void Matroska_TrackDurationsAreRead()
    {
        byte[] file =
        [
            0x1A, 0x45, 0xDF, 0xA3, 0x80,
            0x18, 0x53, 0x80, 0x67, 0x8E,
            0x16, 0x54, 0xAE, 0x6B, 0x89,
            0xAE, 0x87, 0x83, 0x81, 0x02, 0x56, 0xAA, 0x81, 0x20,
        ];
        // The bytes above yield one track, number 2 with duration 32; three arbitrary bytes give
        // null.
        Assert.Equal([(2, 32L)], TrackReader.ReadTrackDurations(file));
        Assert.Null(TrackReader.ReadTrackDurations([1, 2, 3]));
    }

    [Fact]
    public void ModelSelector_PlacesModelsByGraphicsMemory()
    {
        var model = ModelCatalog.FindById(ModelCatalog.ZImageTurboId)!;
        // big has 24 GiB of graphics memory and 32 GiB of system memory, written as shifts by 30.
        var big = new HardwareFacts { Is64BitProcess = true, GpuUsable = true, GpuKind = Status.Option2, GpuMemoryBytes = 24L << 30, TotalMemoryBytes = 32L << 30 };
        // On the same machine, 24 GiB of graphics memory gives Option0, 8 GiB gives Option1, and
        // turning off graphics use gives Option3.
        Assert.Equal(SourceKind.Option0, ModelSelector.GetRuntimeConfig(model, big, allowGpu: true).Level);
        Assert.Equal(SourceKind.Option1, ModelSelector.GetRuntimeConfig(model, big with { GpuMemoryBytes = 8L << 30 }, true).Level);
        Assert.Equal(SourceKind.Option3, ModelSelector.GetRuntimeConfig(model, big, allowGpu: false).Level);
        // SelectModel picks this model on the big machine and returns null when graphics memory is
        // only 1 GiB.
        Assert.Equal(ModelCatalog.ZImageTurboId, ModelSelector.SelectModel(big, boostEnabled: false, allowGpu: true)!.Id);
        Assert.Null(ModelSelector.SelectModel(big with { GpuMemoryBytes = 1L << 30 }, false, true));
    }

    [Fact] // what runs on the input alone (their texts hidden)
    public void PasswordPromptAndFileNameRules()
    {
        // Two letters plus one emoji outside the basic plane count as 3 text elements, although
        // the emoji takes two UTF-16 chars.
        Assert.Equal(3, PasswordStrength.CountTextElements("ab\U0001F44D"));
        // An accented letter counts as non-ASCII; spaces and digits do not.
        Assert.True(PromptText.ContainsNonAsciiLetters("héllo"));
        Assert.False(PromptText.ContainsNonAsciiLetters("hello 123"));
        // Placeholder names come back in order of appearance, without braces.
        Assert.Equal(["name", "index"], FileNameTemplates.GetPlaceholderNames("{name}-{index}"));
    }

    [Fact]
    public void ImageSizes_SnapToSixteen()
    {
        // 16:9 at 1,048,576 pixels (1024²) gives 1360×768, both multiples of 16; a NaN ratio gives
        // a square 1024×1024, and a target of 100 pixels still gives 256×256.
        Assert.Equal((1360, 768), ImageSizes.GetDimensionsForRatio(16d / 9, 1048576));
        Assert.Equal((1024, 1024), ImageSizes.GetDimensionsForRatio(double.NaN, 1048576));
        Assert.Equal((256, 256), ImageSizes.GetDimensionsForRatio(1, 100));
    }
}
