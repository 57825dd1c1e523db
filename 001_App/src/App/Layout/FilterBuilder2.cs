/*
 * Builds FFmpeg audio filter-graph text that previews a render plan. Each lane's clips are mapped
 * onto the output timeline, then trimmed, looped, faded, gained and delayed, and the labelled
 * streams are mixed into one. BuildFilterGraph and BuildSimpleGraph are the entry points. Each
 * first tries a plain single-input map of the main sound, then falls back to a graph of per-clip
 * chains. During one build, the inputs list and the path-to-index dictionary are shared by every
 * ResolveInput call, so each file is opened once and gets index FirstInputIndex plus its position;
 * a running label counter keeps stream names unique.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using App.Strings;
using PreviewPlan = App.Layout.RenderPlan;
using Lane = App.Layout.ClipMix;
using Clip = App.Layout.MediaClip;

namespace App.Layout;

public static class FilterBuilder2
{
    /// <summary>
    /// Converts audio to 32-bit float samples at 48000 Hz in stereo.
    /// </summary>
    public const string BaseFormatFilter = "aformat=sample_fmts=flt:sample_rates=48000:channel_layouts=stereo";

    /// <summary>
    /// Sample count matching the literal 239 written into the apad and asetpts parts of the two
    /// chain constants below; those strings do not read this constant.
    /// </summary>
    public const int PadLength = 239;

    /// <summary>
    /// Formats the audio, appends 239 samples of padding, applies a limiter with ceiling 1, moves
    /// timestamps back by 239 samples and trims from time zero.
    /// </summary>
    public const string FullChainFilter =
        "aformat=sample_fmts=flt:sample_rates=48000:channel_layouts=stereo,"
        + "apad=pad_len=239," +
        "alimiter=limit=1:level=0:attack=5:release=50,"
        + "asetpts=PTS-239/SR/TB,atrim=start=0";

    /// <summary>
    /// The same chain as FullChainFilter, except that aformat sets no channel_layouts, so the input
    /// layout is left as it is.
    /// </summary>
    public const string ChainWithoutLayout =
        "aformat=sample_fmts=flt:sample_rates=48000,"
        + "apad=pad_len=239," +
        "alimiter=limit=1:level=0:attack=5:release=50,"
        + "asetpts=PTS-239/SR/TB,atrim=start=0";

    public const double SilenceThreshold = 0.005;

    /// <summary>
    /// Sample count added to the lead-in by LeadInSeconds and passed to the template in
    /// FormatWithLead when the lead is not manual.
    /// </summary>
    public const int LongPadSamples = 1800;

    /// <summary>
    /// Pad length FormatWithLead uses for manual leads; it is positive, so that path always
    /// formats.
    /// </summary>
    public const int ShortPadSamples = 1200;

    /// <summary>
    /// aresample with async=1 adjusts samples to follow timestamps, and first_pts=0 starts output
    /// at zero; the variants differ in whether the 48000 rate and min_comp are given.
    /// </summary>
    public const string ResampleAsyncFull =
        "aresample=48000:async=1:min_comp=0:min_hard_comp=0.001:first_pts=0";

    public const string ResampleAsyncHardComp =
        "aresample=async=1:min_hard_comp=0.001:first_pts=0";

    public const string SidechainCompressFilter = "sidechaincompress=threshold=0.015:ratio=8:attack=20:release=500:makeup=1";

    /// <summary>
    /// Clips, spans and segments shorter than this many seconds are dropped throughout the builder.
    /// </summary>
    private const double MinDuration = 0.01;

    /// <summary>
    /// MixInputs splits larger label lists into groups of this size and then mixes the group
    /// results.
    /// </summary>
    private const int MaxMixInputs = 32;

    public const string ResampleAsync =
        "aresample=async=1:min_comp=0:min_hard_comp=0.001:first_pts=0";

    /// <summary>
    /// Returns the ZW string only when legacy is set and the channel count is neither 1 nor 2. A
    /// legacy call with 6 channels gets ZW; a non-legacy call, or a legacy call with 1 or 2
    /// channels, gets Zv.
    /// </summary>
    public static string EngineFilterName(bool legacy, int channels)
    {
        if (legacy && channels is not (1 or 2))
        {
            return StringTable.ZW();
        }
        return StringTable.Zv();
    }

    /// <summary>
    /// (240 + 1800) / 48000 = 0.0425 s with the long pad, otherwise 240 / 48000 = 0.005 s.
    /// </summary>
    public static double LeadInSeconds(bool longPad)
    {
        return (240 + (longPad ? LongPadSamples : 0)) / 48000d;
    }

    /// <summary>
    /// The sample count is passed to the template twice around the filter; zero or a negative count
    /// returns the filter unchanged.
    /// </summary>
    public static string FormatWithPad(string filter, int samples)
    {
        if (samples > 0)
        {
            return Format(FormattableStringFactory.Create(StringTable.Zw(), samples, filter, samples));
        }
        return filter;
    }

    public static string FormatWithLead(string filter, bool manual)
    {
        if (!manual)
        {
            return Format(FormattableStringFactory.Create(StringTable.ZX(), LongPadSamples, filter));
        }
        return FormatWithPad(filter, ShortPadSamples);
    }

    /// <summary>
    /// Modes 0 and 2 pick their own strings; every other value, including 1, falls to the default.
    /// BuildMixGraph calls this with plan.DuckAmount.
    /// </summary>
    public static string AmixInputLabels(int mode)
    {
        return mode switch
        {
            0 => StringTable.Zx(),
            2 => StringTable.ZY(),
            _ => StringTable.Zy()
        };
    }

    /// <summary>
    /// Returns (end, tail). End is the later of the picture length (clamped at 0) and the output
    /// end of every clip that plays over cuts, holds its last frame, does not repeat and lasts at
    /// least MinDuration. Tail is how far end passes the picture: picture 10 s and a clip mapped to
    /// 8 s lasting 4 s give (12, 2). Clips whose start cannot be mapped are ignored.
    /// </summary>
    public static (double, double) ComputeLaneExtent(IReadOnlyList<Lane> lanes, Segment window, IReadOnlyList<Segment> keep, double speed, double pictureSeconds)
    {
        double end = Math.Max(0.0, pictureSeconds);

        foreach (Clip clip in lanes.SelectMany(lane => lane.Clips))
        {
            if (!clip.PlaysOverCuts || !clip.HoldLastFrame || clip.Repeat || clip.Length < MinDuration)
            {
                continue;
            }
            double? mapped = MapTimeToOutput(clip.At, window, keep, speed);
            if (mapped.HasValue)
            {
                double at = mapped.GetValueOrDefault();
                end = Math.Max(end, at + clip.Length);
            }
        }

        return (end, Math.Max(0.0, end - pictureSeconds));
    }

    /// <summary>
    /// Converts a source time to output time by adding up the kept segment lengths before it and
    /// dividing by speed. Segments are walked in list order, so keep must be sorted. Example: keep
    /// [0–5] and [10–20], time 12, speed 2 gives (5 + 12 − 10) / 2 = 3.5.
    /// </summary>
    public static double? MapTimeToOutput(double time, Segment window, IReadOnlyList<Segment> keep, double speed)
    {
        // A zero or negative speed counts as normal speed, as in IsSpeedChanged.
        double rate = ((speed > 0.0) ? speed : 1.0);
        // Times at or before the window start map to the start of the output.
        if (time <= window.Start)
        {
            return 0.0;
        }
        double passed = 0.0;
        IReadOnlyList<Segment> segments;
        if (keep == null || keep.Count <= 0)
        {
            // With no keep segments, the whole window is the only segment.
            segments = [window];
        }
        else
        {
            segments = keep;
        }
        foreach (Segment segment in segments)
        {
            // A time in a gap between segments snaps to the output start of the next segment.
            if (time < segment.Start)
            {
                return passed / rate;
            }
            if (!(time <= segment.End))
            {
                passed += segment.Length;
                continue;
            }
            return (passed + time - segment.Start) / rate;
        }

        // Times after the last segment have no output position.
        return null;
    }

    /// <summary>
    /// True only for a positive speed more than 0.001 away from 1.
    /// </summary>
    public static bool IsSpeedChanged(double speed)
    {
        if (speed > 0.0)
        {
            return Math.Abs(speed - 1.0) > 0.001;
        }
        return false;
    }

    /// <summary>
    /// Builds the mix graph, then copies it with MainReadLate set to the largest seek-based read
    /// position, in seconds, among main-path clips at the window start.
    /// </summary>
    public static PreviewGraph BuildFilterGraph(PreviewPlan plan)
    {
        PreviewGraph graph = BuildMixGraph(plan) with
        {
            MainReadLate = MaxLaneSeconds(plan.Lanes, plan.MainPath, plan.Window.Start, true)
        };
        return graph;
    }

    /// <summary>
    /// Tries cases in order: nothing to play, a single channel-preserving stem, a plain map of the
    /// main sound, and finally a full graph of stem and clip chains.
    /// </summary>
    private static PreviewGraph BuildMixGraph(PreviewPlan plan)
    {
        var extent = ComputeLaneExtent(plan.Lanes, plan.Window, plan.Keep, plan.Speed, plan.PictureSeconds);
        double seconds = extent.Item1;
        double tail = extent.Item2;
        // Keeps lanes with at least one clip of MinDuration or longer; shorter clips in those
        // lanes are dropped later, when their segment or chain comes back null.
        List<Lane> lanes = plan.Lanes.Where(lane => lane.Clips.Any(clip => clip.Length >= MinDuration)).ToList();
        IReadOnlyList<Stem> stems = plan.Stems ?? Array.Empty<Stem>();
        // Returns a graph with no inputs and the flag false when nothing is audible or the
        // duration is not positive.
        if ((lanes.Count == 0 && stems.Count == 0) || seconds <= 0.0)
        {
            return new PreviewGraph(Array.Empty<InputSource>(), Array.Empty<string>(), null, Array.Empty<string>(), seconds, tail, false);
        }

        // A speed change is accepted only when every clip in the audible lanes plays over cuts;
        // otherwise this throws ArgumentException.
        if (IsSpeedChanged(plan.Speed) && lanes.Any(lane => lane.Clips.Any(clip => !clip.PlaysOverCuts)))
        {
            throw new ArgumentException(StringTable.ZZ(), StringTable.Zz());
        }

        // One stem that keeps its channels and no lanes: the stem file becomes the only input and
        // is mapped directly with the final filters, with no filter graph lines.
        if (stems.Count == 1 && stems[0].KeepsChannels && lanes.Count == 0)
        {
            Stem stem = stems[0];
            List<string> filters = new List<string>(plan.FinalFilters.Invoke(seconds));
            if (stem.LimitsTrack)
            {
                filters.Add(EngineFilterName(plan.LegacyEngine, stem.Channels));
            }

            return new PreviewGraph([new InputSource(stem.Path, 0.0, false, stem.Channels)], Array.Empty<string>(), $"{plan.FirstInputIndex}{StringTable.zA()}", filters, seconds, tail, true);
        }

        // The plain map is tried only without stems; it returns null when its conditions fail, and
        // building continues below.
        if (stems.Count == 0 && plan.PlainMapAllowed)
        {
            PreviewGraph plain = BuildPlainMap(plan, lanes, seconds, tail);
            if (plain is not null)
            {
                return plain;
            }
        }

        List<InputSource> inputs = new List<InputSource>();
        Dictionary<string, int> inputByPath = new Dictionary<string, int>(StringComparer.Ordinal);
        // Computed once for all lanes, so either every main-path clip reads from the shared main
        // input or none of them does.
        bool inPlace = AllMainClipsInPlace(plan, lanes);
        List<string> graph = new List<string>();
        List<string> ducking = new List<string>();
        List<string> others = new List<string>();
        int label = 0;

        // Each stem gets its own input, with no path reuse, and one graph line; stems that duck
        // others go to the ducking group.
        foreach (Stem stem in stems)
        {
            int input = plan.FirstInputIndex + inputs.Count;
            inputs.Add(new InputSource(stem.Path, 0.0, false, stem.Channels));
            string name = $"{StringTable.za()}{label++}";
            graph.Add(Format(FormattableStringFactory.Create(StringTable.zB(), input, StringTable.Tr(), seconds, name)));
            (stem.DucksOthers ? ducking : others).Add(name);
        }

        // Joining lane pieces is turned off whenever keep segments are present.
        bool joinPieces = plan.JoinLanePieces && plan.Keep is not { Count: > 0 };
        foreach (Lane lane in lanes)
        {
            if (joinPieces)
            {
                // Inputs JoinPieces registers stay in the list even when it returns null, and the
                // per-clip loop below finds them again through inputByPath.
                string joined = JoinPieces(plan, lane, inPlace, inputs, inputByPath, lanes, seconds, graph, ref label);
                if (joined != null)
                {
                    (lane.DucksOthers ? ducking : others).Add(joined);
                    continue;
                }
            }

            foreach (Clip clip in lane.Clips)
            {
                // The label number is used up even if the chain turns out null, so names can skip
                // numbers but never repeat.
                string name = $"{StringTable.za()}{label++}";
                InputRef source = ResolveInput(plan, clip, inPlace, inputs, inputByPath, lanes);
                string chain = ClipChain(plan, lane, clip, source, seconds);
                if (chain != null)
                {
                    graph.Add($"{source.FormatSeekArg(clip)}{chain}{StringTable.hp()}{name}{StringTable.nC()}");
                    (lane.DucksOthers ? ducking : others).Add(name);
                }
            }
        }

        // Every chain came back null: inputs are kept, but the graph is empty and the flag is
        // false.
        if (ducking.Count + others.Count == 0)
        {
            return new PreviewGraph(inputs, Array.Empty<string>(), null, Array.Empty<string>(), seconds, tail, false);
        }

        string mixed;
        // With both groups present, each group is mixed on its own. Both mixes feed further lines,
        // the others line taking the DuckAmount labels, and the two fixed labels those lines
        // produce are then mixed into one.
        if (ducking.Count > 0 && others.Count > 0)
        {
            string othersMix = MixInputs(graph, others, StringTable.GZ());
            string duckMix = MixInputs(graph, ducking, StringTable.zb());
            graph.Add(StringTable.hp() + duckMix + StringTable.zC());
            graph.Add($"{StringTable.hp()}{othersMix}{StringTable.zc()}{AmixInputLabels(plan.DuckAmount)}{StringTable.zD()}");
            mixed = MixInputs(graph, [StringTable.zd(), StringTable.zE()], StringTable.ze());
        }
        else
        {
            mixed = MixInputs(graph, ducking.Count > 0 ? ducking : others, StringTable.ze());
        }

        // The ZW string is always appended, so JoinFilters never uses its fallback here.
        List<string> tailFilters = new List<string>(plan.FinalFilters.Invoke(seconds)) { StringTable.ZW() };

        graph.Add($"{StringTable.hp()}{mixed}{StringTable.nC()}{JoinFilters(tailFilters, StringTable.Tq())}{StringTable.hp()}{StringTable.zF()}{StringTable.nC()}");

        return new PreviewGraph(inputs, graph, null, Array.Empty<string>(), seconds, tail, true);
    }

    /// <summary>
    /// Builds a graph only for lanes whose DucksOthers equals ducks, using only clips that do not
    /// play over cuts. The duration is the sum of the keep lengths, or the window length when there
    /// are none. Returns null when no lane matches or the duration is below MinDuration.
    /// </summary>
    public static LaneGraph BuildSimpleGraph(PreviewPlan plan, bool ducks)
    {
        Segment window = plan.Window;

        double seconds = plan.Keep is { Count: > 0 } ? plan.Keep.Sum(segment => segment.Length) : window.Length;

        List<Lane> lanes = plan.Lanes
            .Select(lane => lane with { Clips = lane.Clips.Where(clip => !clip.PlaysOverCuts && clip.Length >= MinDuration).ToList() })
            .Where(lane => lane.Clips.Count > 0)
            .ToList();

        List<Lane> matching = lanes.Where(lane => lane.DucksOthers == ducks).ToList();

        if (matching.Count == 0 || seconds < MinDuration)
        {
            return null;
        }

        // The tail is computed over all of plan.Lanes, not just the filtered ones, because
        // BuildPlainMap rejects any tail above 1 ms.
        double tail = ComputeLaneExtent(plan.Lanes, window, plan.Keep, plan.Speed, plan.PictureSeconds).Item2;

        List<Lane> audibleLanes = plan.Lanes.Where(lane => lane.Clips.Any(clip => clip.Length >= MinDuration)).ToList();

        // BuildPlainMap serves only as a yes/no test here, with speed forced to 1. The filters are
        // then rebuilt from the first clip of the first matching lane, ending with the tQ string
        // instead of the final filters.
        if (plan.PlainMapAllowed)
        {
            PreviewPlan unitSpeed = plan with { Speed = 1.0 };
            if (BuildPlainMap(unitSpeed, audibleLanes, seconds, tail) is not null)
            {
                Lane lane = matching[0];

                Clip clip = lane.Clips[0];

                List<string> filters = new List<string>(SeekInputArgs(clip, window.Start, plan.MainReadFromFileStart));

                filters.AddRange(KeepSegmentFilters(plan.Keep, window.Start));

                if (lane.ReduceNoise)
                {
                    filters.Add(plan.NoiseFilter);
                }

                string gain = GainFilter(lane.VolumePercent);

                if (gain != null)
                {
                    filters.Add(gain);
                }

                filters.Add(StringTable.tQ());

                // An unknown channel count (0 or less) is reported as 2.
                return new LaneGraph(Array.Empty<InputSource>(), Array.Empty<string>(), $"{plan.MainSoundInput}{StringTable.zf()}{clip.Stream}", filters,
                    clip.Channels > 0 ? clip.Channels : 2, ducks, true, IsAmplified(lane.VolumePercent), seconds);
            }
        }

        List<InputSource> inputs = new List<InputSource>();

        Dictionary<string, int> inputByPath = new Dictionary<string, int>(StringComparer.Ordinal);

        bool inPlace = AllMainClipsInPlace(plan, lanes);

        List<string> graph = new List<string>();

        List<string> labels = new List<string>();

        int label = 0;

        bool joinPieces = plan.JoinLanePieces && plan.Keep is not { Count: > 0 };

        // Follows the same join-or-per-clip pattern as BuildMixGraph, but always uses CutClipChain
        // and uses up a label only when a chain exists.
        foreach (Lane lane in matching)
        {
            if (joinPieces)
            {
                string joined = JoinPieces(plan, lane, inPlace, inputs, inputByPath, lanes, seconds, graph, ref label);
                if (joined != null)
                {
                    labels.Add(joined);
                    continue;
                }
            }

            foreach (Clip clip in lane.Clips)
            {
                InputRef source = ResolveInput(plan, clip, inPlace, inputs, inputByPath, lanes);
                string chain = CutClipChain(plan, lane, clip, source, seconds);
                if (chain != null)
                {
                    string name = $"{StringTable.za()}{label++}";
                    graph.Add($"{source.FormatSeekArg(clip)}{chain}{StringTable.hp()}{name}{StringTable.nC()}");
                    labels.Add(name);
                }
            }
        }

        if (labels.Count == 0)
        {
            return null;
        }

        // One label is returned without adding a line; more labels are mixed into the zG output.
        string mixed = MixInputs(graph, labels, StringTable.zG());

        return new LaneGraph(inputs, graph, string.Concat(StringTable.hp(), mixed, StringTable.nC()), Array.Empty<string>(), 2, ducks, false, false, seconds);
    }

    public static IReadOnlyList<string> KeepSegmentFilters(IReadOnlyList<Segment> keep, double start)
    {
        return FilterBuilder.BuildFilterArgs(keep, start);
    }

    /// <summary>
    /// Concatenates a lane's clip segments in time order into one stream. Returns null when any
    /// clip plays over cuts, no segment is audible, or two segments overlap by more than 0.5 ms.
    /// Silence fills the gap from the window start, and each piece lasts exactly the samples up to
    /// the next piece's start, or up to the window end for the last piece.
    /// </summary>
    private static string JoinPieces(PreviewPlan plan, Lane lane, bool inPlace, List<InputSource> inputs, Dictionary<string, int> inputByPath, IReadOnlyList<Lane> lanes, double seconds, List<string> graph, ref int label)
    {
        if (lane.Clips.Any(clip => clip.PlaysOverCuts))
        {
            return null;
        }

        List<(FilterSegment Segment, string Input)> pieces = new List<(FilterSegment Segment, string Input)>();
        foreach (Clip clip in lane.Clips)
        {
            InputRef source = ResolveInput(plan, clip, inPlace, inputs, inputByPath, lanes);
            FilterSegment segment = ClipSegment(plan, lane, clip, source);
            if (segment is not null)
            {
                pieces.Add((segment, source.FormatSeekArg(clip)));
            }
        }

        // Sorting by start comes first because the overlap check and the gap arithmetic both
        // compare neighbours.
        pieces.Sort((x, y) => x.Segment.From.CompareTo(y.Segment.From));
        if (pieces.Count == 0)
        {
            return null;
        }

        for (int index = 1; index < pieces.Count; index++)
        {
            if (pieces[index].Segment.From < pieces[index - 1].Segment.To - 0.0005)
            {
                return null;
            }
        }

        long start = ToSampleCount(plan.Window.Start);
        long end = ToSampleCount(plan.Window.Start + seconds);
        List<string> parts = new List<string>();
        // Example: window start 0, 10 s output, pieces starting at 1 s and 4 s. That gives 48000
        // samples of leading silence, 144000 samples for the first piece and 288000 for the
        // second.
        long gap = ToSampleCount(pieces[0].Segment.From) - start;
        if (gap > 0L)
        {
            string silence = $"{StringTable.zg()}{label++}";
            graph.Add(Format(FormattableStringFactory.Create(StringTable.zH(), StringTable.Tr(), gap, silence)));
            parts.Add(silence);
        }

        for (int index = 0; index < pieces.Count; index++)
        {
            (FilterSegment segment, string input) = pieces[index];
            long next = index + 1 < pieces.Count ? ToSampleCount(pieces[index + 1].Segment.From) : end;
            // At least one sample, so an overlap within tolerance or a rounding loss never
            // produces an empty piece.
            long length = Math.Max(1L, next - ToSampleCount(segment.From));
            string name = $"{StringTable.za()}{label++}";
            // The piece's exact sample length goes into two further filters from the string table.
            segment.Filters.Add(Format(FormattableStringFactory.Create(StringTable.zh(), length)));
            segment.Filters.Add(Format(FormattableStringFactory.Create(StringTable.zI(), length)));
            graph.Add($"{input}{string.Join(',', segment.Filters)}{StringTable.hp()}{name}{StringTable.nC()}");
            parts.Add(name);
        }

        // A single part needs no combining line, and its label is returned as is.
        if (parts.Count == 1)
        {
            return parts[0];
        }

        string joined = $"{StringTable.zi()}{label++}";
        // Several parts are combined by one line that receives all their labels in order and their
        // count.
        graph.Add($"{string.Concat(parts.Select(part => StringTable.hp() + part + StringTable.nC()))}{StringTable.Tw()}{parts.Count}{StringTable.zJ()}{joined}{StringTable.nC()}");
        return joined;
    }

    /// <summary>
    /// Mixes labels into output and returns the label that holds the result. For example, 70 labels
    /// become groups output0 (32), output1 (32) and output2 (6), and those three are then mixed
    /// into output.
    /// </summary>
    public static string MixInputs(List<string> graph, IReadOnlyList<string> labels, string output)
    {
        if (labels.Count == 1)
        {
            return labels[0];
        }

        if (labels.Count > MaxMixInputs)
        {
            List<string> groups = new List<string>();
            for (int index = 0; index < labels.Count; index += MaxMixInputs)
            {
                groups.Add(MixInputs(graph, labels.Skip(index).Take(MaxMixInputs).ToList(), $"{output}{groups.Count}"));
            }
            return MixInputs(graph, groups, output);
        }

        graph.Add($"{string.Concat(labels.Select(name => StringTable.hp() + name + StringTable.nC()))}{AmixInputLabelsAlt(labels.Count)}{StringTable.hp()}{output}{StringTable.nC()}");
        return output;
    }

    /// <summary>
    /// Builds two index lists joined by '+', even and odd; count 2 gives indices 0+2 and 1+3, each
    /// prefixed with the Ty string.
    /// </summary>
    public static string AmixInputLabelsAlt(int count)
    {
        string even = string.Join('+', Enumerable.Range(0, count).Select(index => $"{StringTable.Ty()}{index * 2}"));
        string odd = string.Join('+', Enumerable.Range(0, count).Select(index => $"{StringTable.Ty()}{index * 2 + 1}"));
        return $"{StringTable.VD()}{count}{StringTable.zj()}{even}{StringTable.zK()}{odd}";
    }

    /// <summary>
    /// Maps the main sound input directly, with no graph. This needs exactly one lane with one
    /// clip, no tail, and a clip that is the main path in place, neither over cuts nor repeating,
    /// without fades, and covering the window within 1 ms at each end.
    /// </summary>
    private static PreviewGraph BuildPlainMap(PreviewPlan plan, List<Lane> lanes, double seconds, double tail)
    {
        if (lanes.Count != 1 || lanes[0].Clips.Count != 1 || tail > 0.001)
        {
            return null;
        }

        Lane lane = lanes[0];
        Clip clip = lane.Clips[0];
        Segment window = plan.Window;
        if (!string.Equals(clip.Path, plan.MainPath, StringComparison.Ordinal) || !clip.IsInPlace || clip.PlaysOverCuts || clip.Repeat
            || clip.FadeIn > 0.0 || clip.FadeOut > 0.0 || clip.In > window.Start + 0.001 || clip.Out < window.End - 0.001)
        {
            return null;
        }

        List<string> filters = new List<string>(SeekInputArgs(clip, window.Start, plan.MainReadFromFileStart));
        filters.AddRange(KeepSegmentFilters(plan.Keep, window.Start));
        if (lane.ReduceNoise)
        {
            filters.Add(plan.NoiseFilter);
        }

        string gain = GainFilter(lane.VolumePercent);
        if (gain != null)
        {
            filters.Add(gain);
        }

        filters.AddRange(plan.FinalFilters.Invoke(seconds));
        // The engine filter is added only when the lane volume is above 100.5%.
        if (IsAmplified(lane.VolumePercent))
        {
            filters.Add(EngineFilterName(plan.LegacyEngine, clip.Channels));
        }

        return new PreviewGraph(Array.Empty<InputSource>(), Array.Empty<string>(), $"{plan.MainSoundInput}{StringTable.zf()}{clip.Stream}", filters, seconds, tail, true);
    }

    /// <summary>
    /// Also true when no clip uses the main path, because All over an empty sequence is true.
    /// </summary>
    private static bool AllMainClipsInPlace(PreviewPlan main, IReadOnlyList<Lane> lanes)
    {
        return lanes.SelectMany(lane => lane.Clips)
            .Where(clip => string.Equals(clip.Path, main.MainPath, StringComparison.Ordinal))
            .All(clip => clip.IsInPlace && !clip.PlaysOverCuts && !clip.Repeat);
    }

    /// <summary>
    /// Picks the input a clip reads from. An in-place main-path clip uses the main sound input
    /// opened at the window start. A whole-file loop with a prepared loop file uses that file.
    /// Anything else gets one input per path, registered on first use.
    /// </summary>
    private static InputRef ResolveInput(PreviewPlan plan, Clip clip, bool inPlace, List<InputSource> inputs, Dictionary<string, int> inputByPath, IReadOnlyList<Lane> lanes)
    {
        if (inPlace && string.Equals(clip.Path, plan.MainPath, StringComparison.Ordinal))
        {
            return new InputRef(plan.MainSoundInput, plan.Window.Start, false, null, plan.MainReadFromFileStart);
        }

        if (clip.Repeat && CoversWholeFile(clip))
        {
            if (plan.LoopFiles?.TryGetValue(FormatSeekFilter(clip.Path, clip.Stream, clip.FileSeconds.Value), out string loopPath) ?? false)
            {
                if (!inputByPath.TryGetValue(loopPath, out int loopInput))
                {
                    loopInput = plan.FirstInputIndex + inputs.Count;
                    inputs.Add(new InputSource(loopPath, 0.0, true, 0));
                    inputByPath[loopPath] = loopInput;
                }
                // Setting Stream makes StreamArgs emit a fixed stream argument and skip any seek
                // shift.
                return new InputRef(loopInput, 0.0, true, 0, false);
            }
        }

        if (!inputByPath.TryGetValue(clip.Path, out int input))
        {
            List<Clip> sameFile = lanes.SelectMany(lane => lane.Clips)
                .Where(other => string.Equals(other.Path, clip.Path, StringComparison.Ordinal))
                .ToList();
            bool loops = sameFile.Any(other => other.Repeat && CoversWholeFile(other));
            // The input opens one second before the floor of the earliest In among all clips of
            // that path; In values 5.7 and 12 give a seek of 4. It opens at 0 when any of those
            // clips loops the whole file.
            double seek = loops ? 0.0 : Math.Max(0.0, Math.Floor(sameFile.Min(other => other.In)) - 1.0);
            input = plan.FirstInputIndex + inputs.Count;
            inputs.Add(new InputSource(clip.Path, seek, loops, 0));
            inputByPath[clip.Path] = input;
        }

        // This index conversion relies on every input index being FirstInputIndex plus its list
        // position.
        InputSource source = inputs[input - plan.FirstInputIndex];
        // Whether to keep the first packet is decided only for non-looping inputs opened past
        // zero, and only when the plan's callback says so.
        bool fromFileStart = !source.Loop && source.SeekSeconds > 0.0
            && (plan.ReadsFromFileStart?.Invoke(source.Path, source.SeekSeconds) ?? false);
        return new InputRef(input, source.SeekSeconds, source.Loop, null, fromFileStart);
    }

    /// <summary>
    /// True only when the file length is known, In is under 0.01 s, and Out is within 0.05 s of the
    /// end; a 30 s file with In 0 and Out 29.97 qualifies.
    /// </summary>
    private static bool CoversWholeFile(Clip clip)
    {
        double fileSeconds;
        double? known = clip.FileSeconds;
        if (known.HasValue)
        {
            fileSeconds = known.GetValueOrDefault();
            if (clip.In < MinDuration)
            {
                return clip.Out > fileSeconds - 0.05;
            }
        }
        return false;
    }

    /// <summary>
    /// Also serves as the key into plan.LoopFiles when resolving prepared loop inputs.
    /// </summary>
    public static string FormatSeekFilter(string path, int stream, double seconds)
    {
        return Format(FormattableStringFactory.Create(StringTable.zk(), stream, seconds, path));
    }

    /// <summary>
    /// Lists each distinct path, stream and file length of whole-file loops, leaving out
    /// excludedPath.
    /// </summary>
    public static IReadOnlyList<(string, int, double)> DistinctLoopSources(IReadOnlyList<Lane> lanes, string excludedPath)
    {
        return lanes.SelectMany(lane => lane.Clips)
            .Where(clip => clip.Repeat && CoversWholeFile(clip) && !string.Equals(clip.Path, excludedPath, StringComparison.Ordinal))
            .Select(clip => (clip.Path, clip.Stream, clip.FileSeconds.Value))
            .Distinct()
            .ToList();
    }

    private static string ClipChain(PreviewPlan plan, Lane lane, Clip clip, InputRef source, double seconds)
    {
        if (!clip.PlaysOverCuts)
        {
            return CutClipChain(plan, lane, clip, source, seconds);
        }
        return OverCutClipChain(plan, lane, clip, source, seconds);
    }

    /// <summary>
    /// Delays the segment by its offset from the window start, then applies the zL filter and a
    /// length-bound filter for the window length. KeepSegmentFilters follow, then the same pair
    /// again, bound to the output seconds.
    /// </summary>
    private static string CutClipChain(PreviewPlan plan, Lane lane, Clip clip, InputRef source, double seconds)
    {
        FilterSegment segment = ClipSegment(plan, lane, clip, source);

        if (segment is null)
        {
            return null;
        }

        List<string> filters = segment.Filters;

        Segment window = plan.Window;

        string delay = DelayFilterOrNull(segment.From - window.Start);

        if (delay != null)
        {
            filters.Add(delay);
        }

        filters.Add(StringTable.zL());

        filters.Add(Format(FormattableStringFactory.Create(StringTable.zl(), window.Length)));

        filters.AddRange(KeepSegmentFilters(plan.Keep, window.Start));

        filters.Add(StringTable.Tr());

        filters.Add(StringTable.zL());

        filters.Add(Format(FormattableStringFactory.Create(StringTable.zl(), seconds)));
        return string.Join(',', filters);
    }

    /// <summary>
    /// Clips the clip's span to the window as [from, to]; for repeating clips the span runs to
    /// Until, or else to the window end. It then chooses how to trim. Every trim subtracts
    /// source.Offset, because the input was opened at that seek.
    /// </summary>
    private static FilterSegment ClipSegment(PreviewPlan plan, Lane lane, Clip clip, InputRef source)
    {
        Segment window = plan.Window;
        double span;
        if (!clip.Repeat)
        {
            span = clip.Length;
        }
        else
        {
            span = Math.Max(0.0, (clip.Until ?? window.End) - clip.At);
        }
        double from = Math.Max(clip.At, window.Start);
        double to = Math.Min(clip.At + span, window.End);
        if (to - from < MinDuration)
        {
            return null;
        }
        List<string> filters = new List<string>(source.StreamArgs(clip));
        double length = to - from;
        double skipped = from - clip.At;
        // The loop phase is shifted by however much of the clip lies before the window.
        double phaseFrom = clip.LoopPhase + skipped;
        double phaseTo = clip.LoopPhase + skipped + length;
        // A prepared loop input already repeats, so the phase range is trimmed from it directly.
        if (clip.Repeat && source.Loops && CoversWholeFile(clip))
        {
            filters.AddRange(TrimFilters(clip.In + phaseFrom - source.Offset, clip.In + phaseTo - source.Offset));
            filters.AddRange(MonoLayout(clip));
        }
        else if (clip.Repeat && Math.Floor(phaseFrom / clip.Length) == Math.Floor((phaseTo - 1E-06) / clip.Length))
        {
            double offset = phaseFrom - Math.Floor(phaseFrom / clip.Length) * clip.Length;
            filters.AddRange(TrimFilters(clip.In + offset - source.Offset, clip.In + offset + (phaseTo - phaseFrom) - source.Offset));
            filters.AddRange(MonoLayout(clip));
        }
        else if (clip.Repeat)
        {
            filters.AddRange(TrimFilters(clip.In - source.Offset, clip.Out - source.Offset));
            filters.AddRange(MonoLayout(clip));
            filters.Add(StringTable.Tr());
            filters.Add(LoopFilter(clip.Length));
            filters.AddRange(PhaseTrimFilters(phaseFrom, phaseTo));
        }
        else
        {
            filters.AddRange(TrimFilters(clip.In + skipped - source.Offset, clip.In + skipped + length - source.Offset));
            filters.AddRange(MonoLayout(clip));
        }
        if (lane.ReduceNoise)
        {
            filters.Add(plan.NoiseFilter);
        }
        // The fade-in is applied only when the segment starts at the clip's own start.
        if (clip.FadeIn > 0.0 && skipped < 0.001)
        {
            filters.Add(Format(FormattableStringFactory.Create(StringTable.zM(), clip.FadeIn)));
        }
        // The fade-out needs a clip that does not repeat or that has Until, a segment that reaches
        // the clip's end, and a segment longer than the fade. A 6 s segment with a 2 s fade starts
        // fading at 4 s.
        if (clip.FadeOut > 0.0 && (!clip.Repeat || clip.Until.HasValue))
        {
            if (to >= clip.At + span - 0.001 && length > clip.FadeOut)
            {
                filters.Add(Format(FormattableStringFactory.Create(StringTable.zm(), length - clip.FadeOut, clip.FadeOut)));
            }
        }

        filters.Add(StringTable.Tr());

        string gain = GainFilter(lane.VolumePercent);

        if (gain != null)
        {
            filters.Add(gain);
        }

        return new FilterSegment(filters, from, to);
    }

    /// <summary>
    /// Places the whole clip at its mapped output time, ignoring cuts inside it. Non-repeating
    /// clips are shortened to the output remaining after that point; repeating clips fill it.
    /// Example: 20 s output, start at 15 s and an 8 s clip give 5 s.
    /// </summary>
    private static string OverCutClipChain(PreviewPlan plan, Lane lane, Clip clip, InputRef source, double seconds)
    {
        double at;
        double length;
        List<string> filters;
        bool loops;
        string gain;
        string delay;
        double? mapped = MapTimeToOutput(clip.At, plan.Window, plan.Keep, plan.Speed);
        // A start beyond the last kept segment means the clip is not built.
        if (!mapped.HasValue)
        {
            return null;
        }
        at = mapped.GetValueOrDefault();
        if (seconds - at < MinDuration)
        {
            return null;
        }
        length = ((!clip.Repeat) ? Math.Min(clip.Length, seconds - at) : (seconds - at));
        if (length < MinDuration)
        {
            return null;
        }
        filters = new List<string>(source.StreamArgs(clip));
        loops = clip.Repeat && source.Loops && CoversWholeFile(clip);
        if (clip.Repeat && !loops)
        {
            filters.AddRange(TrimFilters(clip.In - source.Offset, clip.Out - source.Offset));
            filters.AddRange(MonoLayout(clip));
            filters.Add(StringTable.Tr());
            filters.Add(LoopFilter(clip.Length));
            filters.AddRange(PhaseTrimFilters(0.0, length));
        }
        else
        {
            filters.AddRange(TrimFilters(clip.In - source.Offset, clip.In + length - source.Offset));
            filters.AddRange(MonoLayout(clip));
        }
        if (lane.ReduceNoise)
        {
            filters.Add(plan.NoiseFilter);
        }
        if (clip.FadeIn > 0.0)
        {
            filters.Add(Format(FormattableStringFactory.Create(StringTable.zM(), clip.FadeIn)));
        }
        if (clip.FadeOut > 0.0 && length > clip.FadeOut)
        {
            filters.Add(Format(FormattableStringFactory.Create(StringTable.zm(), length - clip.FadeOut, clip.FadeOut)));
        }
        filters.Add(StringTable.Tr());
        gain = GainFilter(lane.VolumePercent);
        if (gain != null)
        {
            filters.Add(gain);
        }
        // The delay is added after gain, so the clip starts at its mapped time in the output.
        delay = DelayFilterOrNull(at);
        if (delay != null)
        {
            filters.Add(delay);
            filters.Add(StringTable.Tr());
        }
        filters.Add(StringTable.zL());
        filters.Add(Format(FormattableStringFactory.Create(StringTable.zl(), seconds)));
        return string.Join(',', filters);
    }

    /// <summary>
    /// Both ends are clamped at 0, so a seek past the clip start never yields a negative trim.
    /// </summary>
    private static IEnumerable<string> TrimFilters(double start, double end)
    {
        double from = Math.Max(0.0, start);

        yield return Format(FormattableStringFactory.Create(StringTable.Text4152(), from, Math.Max(0.0, end)));

        yield return Format(FormattableStringFactory.Create(StringTable.Text4153(), from));

        yield return StringTable.VA();
    }

    /// <summary>
    /// Prefers the frame description from the seek timing. Otherwise it uses a sample shift at
    /// start, ignoring Late when reading from the file start. A zero shift gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> SeekInputArgs(Clip clip, double start, bool fromFileStart = false)
    {
        string frame = clip.Seek?.FormatFrameInfo(start);

        if (frame == null)
        {
            long? offset = SeekTiming(clip.Seek, fromFileStart)?.ToSampleOffset(start);

            if (offset.HasValue && offset.GetValueOrDefault() != 0L)
            {
                return [FormatSampleShift(offset.GetValueOrDefault()), StringTable.VA()];
            }

            return [];
        }

        return [frame, StringTable.VA()];
    }

    /// <summary>
    /// Returns a copy with Late set to 0 only when reading from the file start and Late is
    /// non-zero; otherwise the timing is returned as it came in.
    /// </summary>
    private static AudioTiming SeekTiming(AudioTiming timing, bool fromFileStart)
    {
        if (!fromFileStart || timing is null || timing.Late == 0.0)
        {
            return timing;
        }
        return timing with { Late = 0.0 };
    }

    /// <summary>
    /// Inserts filter after a leading two-item seek prefix (a zN-prefixed item followed by VA), or
    /// at the front when there is no such prefix: [shift, VA, x] with f becomes [shift, VA, f, x].
    /// </summary>
    public static IReadOnlyList<string> DistinctLoopSources(IReadOnlyList<string> args, string filter)
    {
        int skip = ((args.Count >= 2 && args[1] == StringTable.VA() && args[0].StartsWith(StringTable.zN(), StringComparison.Ordinal)) ? 2 : 0);
        return [.. args.Take(skip), filter, .. args.Skip(skip)];
    }

    /// <summary>
    /// Converts each matching clip's sample position to seconds and returns the largest. Only clips
    /// of path with a seek timing and a positive sample rate count. Returns 0 when lanes is null or
    /// nothing matches.
    /// </summary>
    public static double MaxLaneSeconds(IEnumerable<Lane> lanes, string path, double seconds, bool useSeekSeconds = true)
    {
        if (lanes == null)
        {
            return 0.0;
        }

        return lanes.SelectMany(lane => lane.Clips)
            .Where(clip => string.Equals(clip.Path, path, StringComparison.Ordinal) && clip.Seek is not null && clip.Seek.SampleRate > 0)
            .Select(clip => (double)(useSeekSeconds ? clip.Seek.ToFrameEndSample(seconds) : Math.Max(0L, clip.Seek.ToSampleOffset(seconds))) / (double)clip.Seek.SampleRate)
            .DefaultIfEmpty(0.0)
            .Max();
    }

    /// <summary>
    /// Negative shifts use the zn template with the absolute value; zero and positive shifts use
    /// zO.
    /// </summary>
    private static string FormatSampleShift(long samples)
    {
        if (samples < 0L)
        {
            return Format(FormattableStringFactory.Create(StringTable.zn(), -samples));
        }
        return Format(FormattableStringFactory.Create(StringTable.zO(), samples));
    }

    /// <summary>
    /// Only mono clips get an extra filter; every other channel count gets none.
    /// </summary>
    private static IEnumerable<string> MonoLayout(Clip clip)
    {
        if (clip.Channels == 1)
        {
            yield return StringTable.uy();
        }
    }

    private static IEnumerable<string> PhaseTrimFilters(double start, double end)
    {
        yield return Format(FormattableStringFactory.Create(StringTable.Text4152(), Math.Max(0.0, start), Math.Max(0.0, end)));
        yield return StringTable.Text4154();
    }

    /// <summary>
    /// The loop length is in samples at 48000 Hz, at least 1; 2.5 s gives 120000.
    /// </summary>
    private static string LoopFilter(double seconds)
    {
        return Format(FormattableStringFactory.Create(StringTable.zo(), Math.Max(1L, (long)Math.Round(seconds * 48000.0))));
    }

    /// <summary>
    /// Delays under 0.5 ms, including negative ones, produce no filter.
    /// </summary>
    private static string DelayFilterOrNull(double seconds)
    {
        if (!(seconds < 0.0005))
        {
            return DelayFilter(seconds);
        }
        return null;
    }

    /// <summary>
    /// The same millisecond value is written into the filter twice.
    /// </summary>
    public static string DelayFilter(double seconds)
    {
        string milliseconds = Format(FormattableStringFactory.Create(StringTable.zP(), seconds * 1000.0));

        return $"{StringTable.zp()}{milliseconds}{StringTable.StringEntry245()}{milliseconds}{StringTable.zQ()}";
    }

    /// <summary>
    /// True above 100.5% volume; 100.4% counts as unity.
    /// </summary>
    public static bool IsAmplified(double percent)
    {
        return percent / 100.0 > 1.005;
    }

    /// <summary>
    /// Negative percentages clamp to zero gain, which still emits a filter. Gains within 0.5% of
    /// unity return null; 150% gives 1.5.
    /// </summary>
    private static string GainFilter(double percent)
    {
        double gain = Math.Max(0.0, percent) / 100.0;
        if (!(Math.Abs(gain - 1.0) > 0.005))
        {
            return null;
        }
        return Format(FormattableStringFactory.Create(StringTable.zq(), gain));
    }

    private static string JoinFilters(IReadOnlyList<string> filters, string fallback)
    {
        if (filters.Count <= 0)
        {
            return fallback;
        }
        return string.Join(',', filters);
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator in filter text whatever the machine
    /// locale.
    /// </summary>
    private static string Format(FormattableString text)
    {
        return text.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Rounds to the nearest sample at 48000 Hz; 0.0425 s gives 2040.
    /// </summary>
    internal static long ToSampleCount(double seconds)
    {
        return (long)Math.Round(seconds * 48000.0);
    }

    /// <summary>
    /// Describes a clip's source: the input index, the seconds the input was opened at, whether the
    /// input loops, an optional fixed stream, and whether the seek shift ignores Late.
    /// </summary>
    private readonly record struct InputRef(int Input, double Offset, bool Loops, int? Stream = null, bool KeepsFirstPacket = false)
    {
        public string FormatSeekArg(Clip clip)
        {
            return Format(FormattableStringFactory.Create(StringTable.Text4145(), Input, Stream ?? clip.Stream));
        }

        /// <summary>
        /// A fixed stream yields a single fixed argument. Otherwise it yields the frame description
        /// at Offset, or, failing that, a non-zero sample shift.
        /// </summary>
        public IEnumerable<string> StreamArgs(Clip clip)
        {
            if (Stream.HasValue)
            {
                yield return StringTable.Text4209();
                yield break;
            }

            string frame = clip.Seek?.FormatFrameInfo(Offset);
            if (frame != null)
            {
                yield return frame;
                yield break;
            }

            long? offset = SeekTiming(clip.Seek, KeepsFirstPacket)?.ToSampleOffset(Offset);
            if (offset.HasValue && offset.GetValueOrDefault() != 0L)
            {
                yield return FormatSampleShift(offset.GetValueOrDefault());
            }
        }
    }

    /// <summary>
    /// Callers keep appending to Filters after creation, so the list is shared, not copied.
    /// </summary>
    private sealed record FilterSegment(List<string> Filters, double From, double To);
}
