/*
 * Calls editing, layout, caption, meeting and model-catalog helpers directly with small fixed
 * inputs and checks exact results, with no windows or files. Wave builds an in-memory WAV for the
 * envelope test; the other tests build their inputs inline, and the asserted numbers are worked
 * examples of each helper's clamping, rounding and edge rules.
 */
using App.Layout;
using EvteFen.Core.Editing;
using App.Meetings;
using App.Styling;
using Playlists;

namespace EvteFen.Tests;

// Jobs of the 001 libraries for editing, layout and meetings; the rules they rest on grouped
// under each job.
public class EditingLibraryTests
{
    /// <summary>A 16-bit mono WAV: loud, then quiet from <paramref name="quietFrom"/> to <paramref name="quietTo"/> seconds, then loud.</summary>
    private static MemoryStream Wave(double seconds, double quietFrom, double quietTo, int rate = 8000)
    {
        // For 4 s at 8000 Hz: 32,000 samples, 64,000 data bytes, and a RIFF size of 36 + 64,000 =
        // 64,036.
        int samples = (int)(seconds * rate);
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVE"u8);
        writer.Write("fmt "u8); writer.Write(16); writer.Write((short)1); writer.Write((short)1);
        writer.Write(rate); writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples * 2);
        for (int i = 0; i < samples; i++)
        {
            double t = (double)i / rate;
            bool quiet = t >= quietFrom && t < quietTo;
            // Outside the quiet stretch each sample is a 440 Hz sine at amplitude 20,000; inside
            // it is exactly zero. The writer is left undisposed because disposing it would close
            // the stream.
            writer.Write((short)(quiet ? 0 : Math.Sin(2 * Math.PI * 440 * t) * 20000));
        }
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void Envelope_ReadsAWaveAndFindsTheQuietTrimPoint()
    {
        var envelope = Envelope.ReadWave(Wave(4, 1.5, 2.5))!;
        Assert.InRange(envelope.DurationSeconds, 3.9, 4.1);
        // A search from 1.4 to 2.6 s must land inside the silent 1.5–2.5 s stretch; bytes without
        // a WAV header give null.
        Assert.InRange(envelope.FindTrimPoint(1.4, 2.6, 0.2), 1.5, 2.5);
        Assert.Null(Envelope.ReadWave(new MemoryStream("not a wave file at all, not at all"u8.ToArray())));
    }

    [Fact] // kept segments around the silences, padded inside the window (parsing hidden)
    public void SilenceTools_KeepsWhatIsNotSilent()
    {
        // With 0.5, the 0.1 s silence at 5 s splits nothing, while the 2–3 s one leaves 0–2.15 and
        // 2.85–10, each kept part reaching 0.15 s into it; 2.15 + 7.15 = 9.3.
        var kept = SilenceTools.FindNonSilence([new Segment(2, 3), new Segment(5, 5.1)], new Segment(0, 10), 0.5);
        Assert.Equal([new Segment(0, 2.15), new Segment(2.85, 10)], kept);
        Assert.Equal(9.3, SilenceTools.TotalDuration(kept), 6);
        Assert.Empty(SilenceTools.FindNonSilence([], new Segment(3, 3), 0.5));
        Assert.Equal([new Segment(0, 10)], SilenceTools.FindNonSilence([new Segment(5, 5.1)], new Segment(0, 10), 0.5));
    }

    [Fact] // kept ranges are merged and placed back to back in samples (filter text hidden)
    public void FilterBuilder_ComputesSegmentsInSamples()
    {
        // Ranges arrive out of order; each Output is the summed length of the segments before it,
        // so the second starts at 96,000, where the first (0 to 96,000) ended.
        var segments = FilterBuilder.ComputeSegments([new Segment(2, 3), new Segment(1, 2), new Segment(5, 6), new Segment(0, 0.5)], 1);
        Assert.Equal([(0L, 96_000L, 0L), (192_000L, 240_000L, 96_000L)], segments.Select(s => (s.Start, s.End, s.Output)));
        Assert.Equal(48, FilterBuilder.ComputeFrames([new FilterBuilder.Segment(0, 10, 0), new FilterBuilder.Segment(20, 30, 10)]).Frame);
    }

    [Fact] // a held clip carries the lanes past the picture (graph text hidden)
    public void FilterBuilder2_LaneExtentFollowsHeldClips()
    {
        // The clip starts at 8 s and plays 5 s, so holding the last frame carries the lanes to 8 +
        // 5 = 13 s, past the 10 s picture; without holding they stop at 10.
        var held = new MediaClip("a.wav", 0, At: 8, In: 0, Out: 5, PlaysOverCuts: true, HoldLastFrame: true);
        var (end, _) = FilterBuilder2.ComputeLaneExtent([new ClipMix([held])], new Segment(0, 10), [new Segment(0, 10)], 1, 10);
        Assert.Equal(13, end, 6);
        var (plain, _) = FilterBuilder2.ComputeLaneExtent([new ClipMix([held with { HoldLastFrame = false }])], new Segment(0, 10), [new Segment(0, 10)], 1, 10);
        Assert.Equal(10, plain);
    }

    [Fact] // captions fade in and out over a third of their length, at most 0.3 s (labels hidden)
    public void CaptionBuilder_FadesCaptions()
    {
        // A 0.6 s caption fades for a third, 0.2 s; a 10–13 s caption's fade is capped at 0.3 s,
        // so 10.15 s is halfway and both weights are 0.5, and at 13 s both are 0.
        Assert.Equal(0.2, CaptionBuilder.FadeDuration(CaptionBuilder.MotionBlur, 0.6), 6);
        Assert.Equal(0, CaptionBuilder.FadeDuration(CaptionBuilder.MotionNone, 3));
        var (alpha, blur) = CaptionBuilder.FadeWeights(CaptionBuilder.MotionBlur, 10, 13, 10.15);
        Assert.Equal((0.5, 0.5), (Math.Round(alpha, 9), Math.Round(blur, 9)));
        Assert.Equal((0.0, 0.0), CaptionBuilder.FadeWeights(CaptionBuilder.MotionBlur, 10, 13, 13));
    }

    [Fact] // values are clamped and rounded, and near-neutral counts as neutral (filter text hidden)
    public void ColorAdjustment_ClampsAndRounds()
    {
        // 2 is clamped to 1, −1 to 0 and 5 to 3, and −0.12345 rounds to −0.123; offsets of 0.0004
        // still count as neutral, a warmth of 0.001 does not.
        Assert.Equal(new ColorAdjustment(1, 0, 3, -0.123), new ColorAdjustment(2, -1, 5, -0.12345).Rounded());
        Assert.True(new ColorAdjustment(0.0004, 1.0004).IsNeutral);
        Assert.False(new ColorAdjustment(Warmth: 0.001).IsNeutral);
    }

    [Fact]
    public void CueBuilder_GlidesTowardsThePointer()
    {
        var segment = new ZoomSegment(0, 10, 2, []);
        // Samples are (time, x, y); four inside the 0–10 s segment give three points, the second
        // at 3 s, and the third has moved back from that sample's 0.9, 0.1; a lone sample at 20 s
        // returns the same segment.
        var path = CueBuilder.BuildGlidePath(segment, [(0, 0.5, 0.5), (3, 0.9, 0.1), (3.1, 0.5, 0.5), (9.9, 0.1, 0.1)]);
        Assert.True(path.Glide);
        Assert.Equal(3, path.Points.Count);
        Assert.Equal(3, path.Points[1].Time);
        Assert.True(path.Points[2].X < 0.9 && path.Points[2].Y > 0.1);
        Assert.Same(segment, CueBuilder.BuildGlidePath(segment, [(20, 0.5, 0.5)]));
    }

    [Fact]
    public void SyncPlanner_PlansPictureAndSoundLengths()
    {
        // Picture 10 s, sound 14 s: holding the last frame gives 14 s, the default 10 s; a 6 s
        // sound with EndWithSound ends at 6; 10.4 s is not counted as longer; a NaN sound length
        // becomes the 10 s picture length.
        var hold = SyncPlanner.CreatePlan(10, 14, LongerSoundPolicy.HoldLastFrame, default);
        Assert.Equal(14, hold.OutputSeconds);
        Assert.True(hold.SoundIsLonger);
        Assert.Equal(10, SyncPlanner.CreatePlan(10, 14, default, default).OutputSeconds);
        Assert.Equal(6, SyncPlanner.CreatePlan(10, 6, default, ShorterSoundPolicy.EndWithSound).OutputSeconds);
        var equal = SyncPlanner.CreatePlan(10, 10.4, default, default);
        Assert.False(equal.SoundIsLonger);
        Assert.Equal(10, SyncPlanner.CreatePlan(10, double.NaN, default, default).SoundSeconds);
    }

    [Fact]
    public void MarkCalculator_SplitsAndNamesParts()
    {
        // A 3 s step over 10 s marks 3 and 6, as do three parts of 9 s; a 0.5 s step or more parts
        // than seconds gives no marks, and a 1 s step over 1000 s gives 199 marks.
        Assert.Equal([3.0, 6.0], MarkCalculator.MarksEvery(10, 3));
        Assert.Equal([3.0, 6.0], MarkCalculator.MarksByCount(9, 3));
        Assert.Empty(MarkCalculator.MarksEvery(10, 0.5));
        Assert.Empty(MarkCalculator.MarksByCount(2, 3));
        Assert.Equal(199, MarkCalculator.MarksEvery(1000, 1).Count);
    }

    [Fact] // the FLAC header gives the block size (labels hidden)
    public void PrerollPlan_ReadsTheFlacBlockSize()
    {
        byte[] header = [(byte)'f', (byte)'L', (byte)'a', (byte)'C', 0x80, 0, 0, 34, 0x10, 0x00, 0x10, 0x00];
        Assert.Equal(4096, PrerollPlan.ParseFlacHeader(header));
        header[11] = 1;
        Assert.Null(PrerollPlan.ParseFlacHeader(header));
        Assert.Equal(new ShiftedPlan(2, 0, 0, false), PrerollPlan.Same.WithShift(2));
    }

    [Fact]
    public void ShapeLayouts_CentresTheBlockInsideTheBorder()
    {
        // The 16:9 block in a 1000×600 frame with padding 0.06 is 928×522, with 36 pixels on each
        // side.
        var layout = ShapeLayouts.ComputeLayout(FrameStyle.Default with { Padding = 0.06 }, 1000, 600, 16d / 9);
        Assert.Equal((928, 522), ((int)layout.Width, (int)layout.Height));
        Assert.Equal(1000 - layout.Width - layout.X, layout.X);
    }

    [Fact]
    public void AudioTiming_TicksAndSamples()
    {
        var timing = new AudioTiming(48000, 90, FrameSamples: 1024);
        Assert.Equal(534, timing.ToFrameEndSample(1) - timing.ToSampleOffset(1));
        // A negative time gives sample offset 0.
        Assert.Equal(0, new AudioTiming(48000).ToSampleOffset(-1));
    }

    [Fact] // a briefing parsed from JSON gives chapters; tasks are de-duplicated
    public void MeetingParser_AndChapterBuilder()
    {
        var briefing = MeetingParser.ParseBriefing("""
            { "summary": "  Plans   for the year ", "topics": [ { "line": 0, "title": "Opening" }, { "line": 2, "title": "Budget" },
              { "line": 2, "title": "Duplicate line" }, { "line": 99, "title": "Out of range" }, { "line": 4, "title": "Hiring" } ],
              "clips": [ { "from": 1, "to": 2, "title": "Key moment", "score": 42 } ], "decisions": [ "Ship it" ],
              "tasks": [ { "text": "Write the report" }, { "text": "write  the report!" } ] }
            """, new TimeRange(0, 5))!;
        Assert.Equal("Plans for the year", briefing.Summary);
        Assert.Equal(["Opening", "Budget", "Hiring"], briefing.Topics.Select(t => t.Title));
        Assert.Equal(10, briefing.Clips.Single().Score);
        Assert.Null(MeetingParser.ParseBriefing("""{ "summary": "" }""", new TimeRange(0, 5)));

        TranscriptSegment Line(int minute) => new(TimeSpan.FromMinutes(minute), TimeSpan.FromMinutes(minute + 1), "text");
        var segments = Enumerable.Range(0, 6).Select(i => Line(i * 3)).ToList();
        var chapters = ChapterBuilder.BuildChapters(briefing.Topics, segments, 1200);
        Assert.Equal([0.0, 360.0, 720.0], chapters.Select(c => c.Seconds));
        Assert.Empty(ChapterBuilder.BuildChapters(briefing.Topics, segments, 100));
        Assert.Single(ChapterBuilder.DistinctTasks(briefing.Tasks, 5));
    }

    [Fact]
    public void PseudoLocalizer_AccentsAndKeepsPlaceholders()
    {
        var text = PseudoLocalizer.Pseudolocalize("Save {0} files");
        Assert.StartsWith("[", text);
        Assert.Contains("{0}", text);
        Assert.DoesNotContain("Save", text);
        Assert.Equal(" ", PseudoLocalizer.Pseudolocalize(" "));
    }

    [Fact] // a body that is no JSON comes back as the error, cut to 200 characters (JSON keys hidden)
    public void SdCppApi_ErrorMessageFromAPlainBody()
    {
        Assert.Equal("model not loaded", SdCppApi.ExtractErrorMessage("model not loaded"));
        // A plain body is the message itself, and 300 characters are cut to the first 200.
        Assert.Equal(new string('x', 200), SdCppApi.ExtractErrorMessage(new string('x', 300)));
        Assert.Null(SdCppApi.ReadRootString("not json"));
    }

    [Fact]
    public void ModelCatalog_ListsModelsByInputAndResidency()
    {
        // The image-edit model is listed for picture input and not for the other; lookup by id
        // ignores case, and whitespace finds nothing.
        Assert.Equal([ModelCatalog.QwenImageEditId], ModelCatalog.FilterByInputKind(pictures: true).Select(m => m.Id).Where(id => id == ModelCatalog.QwenImageEditId));
        Assert.DoesNotContain(ModelCatalog.FilterByInputKind(pictures: false), m => m.Id == ModelCatalog.QwenImageEditId);
        Assert.Equal(ModelCatalog.ZImageTurboId, ModelCatalog.FindById("Z-IMAGE-TURBO")!.Id);
        Assert.Null(ModelCatalog.FindById(" "));
        Assert.True(new ResidencyPlan(SourceKind.Option1, "r", true, false).Runs);
        Assert.False(new ResidencyPlan(SourceKind.Option2, "r", true, false).Runs);
    }

    [Fact]
    public void ClipSequence_JoinsClipsWithTransitions()
    {
        // 60 + 90 frames at 30 fps total 150, so the listed transition takes no frames here, and
        // the second clip starts at frame 60.
        var sequence = new ClipSequence([("a", new FrameSpan(0, 60, 30)), ("b", new FrameSpan(0, 90, 30))], [(0, 0)], 30);
        Assert.Equal(150, sequence.TotalFrames);
        Assert.Equal(60, sequence.FrameOffsetOf(1));
    }
}
