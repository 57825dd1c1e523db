using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using App.Styling;

namespace App.Layout;

/// <summary>
/// Clips laid end to end, with the transition at each join between neighbouring clips. An
/// overlapping transition pulls the following clip back by its length.
/// </summary>
public sealed class ClipSequence
{
    private readonly long[] clipStarts;
    private readonly string[] idArray;
    private readonly double rate;
    private readonly IReadOnlyList<string> ids;
    private readonly IReadOnlyList<FrameSpan> timings;
    private readonly IReadOnlyList<long> frames;
    private readonly IReadOnlyList<ClipTiming?> changes;
    private readonly long totalFrames;
    private readonly ClipTiming? edgeBefore;
    private readonly ClipTiming? edgeAfter;

    /// <param name="clips">Id and timing of each clip, in order.</param>
    /// <param name="wanted">Requested transition kind and length in seconds at each join.</param>
    /// <param name="rate">Frames per second; 30 when not positive.</param>
    /// <param name="edgeBefore">The transition that runs in from before the first clip.</param>
    /// <param name="edgeAfter">The transition that runs on past the last clip.</param>
    public ClipSequence(IReadOnlyList<(string Id, FrameSpan Timing)> clips,
        IReadOnlyList<(int Kind, double Seconds)> wanted,
        double rate, ClipTiming? edgeBefore = null, ClipTiming? edgeAfter = null)
    {
        // Only non-overlapping transitions are kept at the outer edges, because an overlap past
        // the group's ends has no neighbouring clip inside this group to overlap with.
        this.edgeBefore = edgeBefore is { Overlaps: false } ? edgeBefore : null;
        this.edgeAfter = edgeAfter is { Overlaps: false } ? edgeAfter : null;
        // The rate must be set before the joins are built, because CreateTransition converts
        // seconds to frames with it.
        this.rate = rate > 0 ? rate : 30;
        idArray = [.. clips.Select(clip => clip.Id)];
        ids = idArray;
        timings = [.. clips.Select(clip => clip.Timing)];
        // Every clip counts as at least one frame, even when its length is missing or zero, so the
        // limits computed later never go negative. CreateTransition reads these lengths, so they
        // must be filled in before the join loop.
        frames = [.. clips.Select(clip => Math.Max(1L, clip.Timing.Frames ?? 1))];

        // There is one join per pair of neighbouring clips. An empty clip list gives zero joins
        // instead of a negative array length.
        ClipTiming?[] joins = new ClipTiming?[Math.Max(0, clips.Count - 1)];
        for (int join = 0; join < joins.Length; join++)
        {
            // Joins beyond the end of the requested list fall back to kind 0, which produces no
            // transition.
            int kind = join < wanted.Count
                ? wanted[join].Kind : 0;
            double seconds = join < wanted.Count
                ? wanted[join].Seconds : 0;
            joins[join] = CreateTransition(kind, seconds, join);
        }

        // When a clip has overlapping transitions at both ends, the one at its end is shortened so
        // the two together leave at least one frame of the clip untouched. The earlier join keeps
        // its full length. For example, a 10-frame clip with a lead of 4 and a requested tail of 6
        // gets its tail cut to 10 - 1 - 4 = 5. If no room is left, the tail is dropped.
        for (int index = 1; index < Frames.Count - 1; index++)
        {
            ClipTiming? before = joins[index - 1];
            long lead = before is { Overlaps: true } ? before.Frames : 0;
            ClipTiming? after = joins[index];
            long tail = after is { Overlaps: true } ? after.Frames : 0;
            if (lead + tail > Frames[index] - 1
                && tail > 0)
            {
                long room = Math.Max(0, Frames[index] - 1 - lead);
                if (room < 1)
                {
                    joins[index] = null;
                }
                else
                {
                    // The transition is cloned before it is shortened, so the object the join was
                    // created from is left unchanged.
                    ClipTiming shortened = new(joins[index]!.Kind, room, joins[index]!.Rate);
                    joins[index] = shortened;
                }
            }
        }

        changes = joins;
        clipStarts = new long[Frames.Count];
        // Each overlapping join pulls the next clip back by its length. For example, two 10-frame
        // clips with a 3-frame overlap start at 0 and 7, giving a total of 17 frames.
        long position = 0;
        for (int index = 0; index < Frames.Count; index++)
        {
            if (index > 0)
            {
                ClipTiming? change = joins[index - 1];
                if (change is { Overlaps: true }) position -= change.Frames;
            }

            clipStarts[index] = position;
            position += Frames[index];
        }

        totalFrames = position;
    }

    /// <summary>Frames per second of the group.</summary>
    public double Rate => rate;

    /// <summary>Id of each clip, in order.</summary>
    public IReadOnlyList<string> Ids => ids;

    /// <summary>Timing of each clip, in order.</summary>
    public IReadOnlyList<FrameSpan> Timings => timings;

    /// <summary>Length of each clip in frames, in order.</summary>
    public IReadOnlyList<long> Frames => frames;

    /// <summary>The transition at each join, in order (null where there is none).</summary>
    public IReadOnlyList<ClipTiming?> Changes => changes;

    /// <summary>Total group length in frames, overlaps taken off.</summary>
    public long TotalFrames => totalFrames;

    /// <summary>Total group length in seconds.</summary>
    public double TotalSeconds => TotalFrames / Rate;

    /// <summary>Number of clips.</summary>
    public int Count => Frames.Count;

    /// <summary>Start of clip <paramref name="index" /> in group frames.</summary>
    public long FrameOffsetOf(int index) => clipStarts[index];

    /// <summary>The transition before the first clip — one that ran in from outside the group.</summary>
    public ClipTiming? EdgeBefore => edgeBefore;

    /// <summary>The transition after the last clip — one that ran on into outside the group.</summary>
    public ClipTiming? EdgeAfter => edgeAfter;

    /// <summary>The group of clips <paramref name="first" /> to <paramref name="last" /> inclusive.</summary>
    public ClipSequence Slice(int first, int last) => new([.. Enumerable.Range(first, last - first + 1).Select(ClipAt)],
        [.. Enumerable.Range(first, last - first).Select(ChangeAt)], Rate,
        first > 0 ? Changes[first - 1] : null, last < Count - 1 ? Changes[last] : null);

    /// <summary>
    /// The runs of clips, as inclusive clip ranges, split at every join that has no overlapping
    /// transition and lies inside none of the given spans.
    /// </summary>
    public IReadOnlyList<(int From, int To)> SplitAtCuts(IEnumerable<(long From, long To)> spans)
    {
        List<(long From, long To)> cuts = [.. spans];
        List<(int From, int To)> runs = [];
        int first = 0;
        for (int join = 0; join < Count - 1; join++)
        {
            // The pivot is where the next clip starts in group frames. The comparisons are strict,
            // so a span that only touches the pivot does not hold the join together.
            long pivot = clipStarts[join + 1];
            if (Changes[join] is not { Overlaps: true }
                && !cuts.Any(span => span.From < pivot && pivot < span.To))
            {
                runs.Add((first, join));
                first = join + 1;
            }
        }

        // An empty group yields no runs at all.
        if (Count > 0)
            runs.Add((first, Count - 1));
        return runs;
    }

    /// <summary>
    /// Splits every clip into segments and groups them. Clips for which <paramref name="split" />
    /// holds are cut at the ends of overlapping transitions and every <paramref name="interval" />
    /// seconds of source time, keeping <paramref name="minimum" /> frames clear of those ends. A new
    /// group starts at a segment boundary outside the spans, except at a clip start that follows an
    /// overlapping transition.
    /// </summary>
    public IReadOnlyList<IReadOnlyList<ClipRange>> PlanSegments(IEnumerable<(long From, long To)> spans,
        Func<int, bool> split, double interval, long minimum)
    {
        List<(long From, long To)> cuts = [.. spans];
        List<(ClipRange Line, bool Starts)> segments = [];
        for (int clip = 0; clip < Count; clip++)
        {
            long length = Frames[clip];
            SortedSet<long> points = [0, length];
            if (split(clip))
            {
                // At the group's outer ends, the edge transitions stand in for the missing
                // neighbouring joins.
                ClipTiming? before = clip > 0 ? Changes[clip - 1] : EdgeBefore;
                ClipTiming? after = clip < Count - 1 ? Changes[clip] : EdgeAfter;
                // An overlapping transition keeps 2 × its length + 1 frames clear at that end. For
                // example, a 5-frame overlap keeps 11 frames clear. Otherwise, the non-overlapping
                // transition's own in-length is kept clear instead.
                long lead = before is { Overlaps: true } ?
                    2 * before.Frames + 1 : (before?.InFrames ?? 0L);
                long tail = after is { Overlaps: true } ?
                    2 * after.Frames + 1 : (after?.OutFrames ?? 0L);
                // A clip too short to hold both clear zones plus the minimum gets no interior
                // cuts, only its own ends.
                if (lead + tail + minimum <= length)
                {
                    long first = lead;
                    long last = length - tail;
                    if (before is { Overlaps: true })
                        points.Add(first);
                    if (after is { Overlaps: true })
                        points.Add(last);
                    if (interval > 0)
                    {
                        double start = Timings[clip].Start;
                        // This is the first multiple of the interval strictly after the clip's
                        // source start. For example, with a start of 2.5 s and an interval of 1 s,
                        // the mark is 3 s. At 30 fps, that is frame ceil(0.5 × 30) = 15 of the
                        // clip.
                        double mark = (Math.Floor(start / interval) + 1) * interval;
                        while (true)
                        {
                            // The tiny epsilon stops floating-point noise on an exact frame
                            // boundary from rounding up to the next frame.
                            long point = (long)Math.Ceiling((mark - start) * Rate - 0.000001);
                            if (point > last - minimum)
                                break;
                            // Cuts are placed only between first + minimum and last - minimum.
                            // Marks that fall too early are skipped, but the loop keeps going
                            // until a mark passes the upper bound.
                            if (point >= first + minimum)
                                points.Add(point);
                            mark += interval;
                        }
                    }
                }
            }

            // SortedSet enumerates in ascending order and has already removed duplicates, so
            // neighbouring entries bound each segment.
            List<long> sorted = [.. points];
            for (int segment = 0; segment + 1 < sorted.Count; segment++)
            {
                ClipRange line = new(clip, sorted[segment], sorted[segment + 1] - sorted[segment]);
                // The first segment of a clip that follows an overlapping transition never starts
                // a new group, so the two overlapping clips always render together.
                bool boundary = segment > 0 || clip == 0 || Changes[clip - 1] is not { Overlaps: true };
                // A boundary that falls strictly inside one of the spans also stays in the current
                // group.
                segments.Add((line, boundary && !InsideSpan(clipStarts[clip] + sorted[segment])));
            }
        }

        // Segments are grouped in order. Each group runs from one starting segment up to, but not
        // including, the next.
        List<IReadOnlyList<ClipRange>> groups = [];
        List<ClipRange> current = [];
        foreach ((ClipRange line, bool starts) in segments)
        {
            if (current.Count > 0 & starts)
            {
                groups.Add(current);
                current = [];
            }

            current.Add(line);
        }

        if (current.Count > 0)
            groups.Add(current);
        return groups;

        bool InsideSpan(long frame) => cuts.Any(span => span.From < frame && frame < span.To);
    }

    /// <summary>A new group of the given segments, ids and timings carried from this one.</summary>
    public ClipSequence FromSegments(IReadOnlyList<ClipRange> segments)
    {
        List<(string Id, FrameSpan Timing)> clips = [.. segments.Select(SegmentClip)];
        List<(int Kind, double Seconds)> wanted = [];
        // The original join's transition is carried over only where neighbouring segments come
        // from different clips. Splits inside a clip get kind 0, which means no transition.
        for (int index = 0; index + 1 < segments.Count; index++)
            wanted.Add(segments[index].Clip != segments[index + 1].Clip && Changes[segments[index].Clip] is { } change
                ? (change.Kind, change.Seconds) : (0, 0));
        ClipRange first = segments[0];
        ClipRange last = segments[^1];
        // The incoming edge is kept only if the first segment starts its clip. The outgoing edge
        // is kept only if the last segment reaches its clip's end.
        ClipTiming? before = first.From == 0 && first.Clip > 0 ? Changes[first.Clip - 1] : null;
        ClipTiming? after = last.From + last.Frames == Frames[last.Clip] && last.Clip < Count - 1 ? Changes[last.Clip] : null;
        return new(clips, wanted, Rate, before, after);
    }

    /// <summary>The position of a segment within the group, in frames.</summary>
    public long AbsoluteFrame(ClipRange segment) => clipStarts[segment.Clip] + segment.From;

    /// <summary>Start and end of clip <paramref name="index" />, in seconds from the start of the group.</summary>
    public (double Start, double End) SecondsRangeOf(int index) =>
        (clipStarts[index] / Rate, (clipStarts[index] + Frames[index]) / Rate);

    /// <summary>The index of the clip with the given id, or -1.</summary>
    public int IndexOfClip(string id) => Array.IndexOf(idArray, id);

    /// <summary>
    /// Where a position in the group falls: which clip, and the source time inside it in seconds.
    /// The group end folds into the last clip.
    /// </summary>
    public (int Index, double Seconds)? LocateTime(double seconds)
    {
        if (Count == 0)
            return null;
        double frame = seconds * Rate;
        for (int index = 0; index < Count; index++)
        {
            // The test is "before this clip's end", so a time inside an overlap maps to the
            // earlier clip. The last clip also takes any time past the group's end.
            if (frame < clipStarts[index] + Frames[index] || index == Count - 1)
            {
                // The offset is clamped to the clip, so times before 0 or after the end land on
                // the clip's edges.
                double offset = Math.Clamp(seconds - clipStarts[index] / Rate, 0, Frames[index] / Rate);
                return (index, Timings[index].Start + offset);
            }
        }

        return null;
    }

    /// <summary>
    /// The position of <paramref name="seconds" /> from <paramref name="source" /> in the timeline of
    /// <paramref name="target" />: the clip with the same id if the time falls inside it, otherwise
    /// another clip with the same bare id that holds it, and failing both the same-id clip clamped
    /// to its range.
    /// </summary>
    public static (double Seconds, bool Clamped)? MapTimeBetween(ClipSequence source, ClipSequence target, double seconds)
    {
        if (source.LocateTime(seconds) is not { } located)
            return null;
        string id = source.Ids[located.Index];
        // Try the clip with the exact same id first. If the time falls outside it, keep it only as
        // the last resort.
        int match = target.IndexOfClip(id);
        if (match >= 0)
        {
            (double Seconds, bool Clamped) mapped = MapInto(match);
            if (!mapped.Clamped)
                return mapped;
        }

        string bare = StripVariant(id);
        for (int index = 0; index < target.Count; index++)
        {
            if (index != match && StripVariant(target.Ids[index]) == bare)
            {
                (double Seconds, bool Clamped) mapped = MapInto(index);
                if (!mapped.Clamped)
                    return mapped;
            }
        }

        // With no exact id match, a time that fits no variant has no mapping and returns null.
        return match < 0 ? null : MapInto(match);

        (double Seconds, bool Clamped) MapInto(int clip)
        {
            double offset = located.Seconds - target.Timings[clip].Start;
            double length = target.Frames[clip] / target.Rate;
            double clamped = Math.Clamp(offset, 0, length);
            // The result counts as clamped only when clamping moved the offset by more than
            // rounding noise.
            return (target.clipStarts[clip] / target.Rate + clamped, Math.Abs(clamped - offset) > 1e-9);
        }
    }

    /// <summary>The id without the suffix that starts at its first <c>~</c>.</summary>
    public static string StripVariant(string id)
    {
        int position = id.IndexOf('~');
        // The suffix is cut only when "~" appears after the first character. An id starting with
        // "~" is returned whole.
        return position > 0 ? id[..position] : id;
    }

    private ClipTiming? CreateTransition(int kind, double seconds, int join)
    {
        // Writing the check as !(seconds > 0) also rejects NaN, because every comparison with NaN
        // is false.
        if (kind == 0 || !(seconds > 0) || !double.IsFinite(seconds))
            return null;
        long requested = (long)Math.Round(seconds * Rate);
        // Blendable kinds are limited to just under half of each neighbour, so the clips can
        // overlap without swallowing either one. Other kinds may run up to the full length of the
        // shorter neighbour.
        long limit = ChannelMap.IsBlendable(kind) ?
            Math.Min((Frames[join] - 1) / 2, (Frames[join + 1] - 1) / 2) : Math.Min(Frames[join], Frames[join + 1]);
        long length = Math.Min(requested, limit);
        // The smallest usable length is 1 frame for blendable kinds and 2 frames for the others.
        // Anything shorter means no transition.
        if (length < (ChannelMap.IsBlendable(kind) ? 1 : 2))
            return null;
        return new(kind, length, Rate);
    }

    /// <summary>Markers for the non-overlapping transitions at both ends of clip <paramref name="index" />.</summary>
    public string DescribeBoundary(int index)
    {
        string text = string.Empty;
        var flash = false;
        ClipTiming? before = index > 0 ? Changes[index - 1] : EdgeBefore;
        if (before is not null and not { Overlaps: true })
        {
            text += $"{StringTable.StringEntry2159()}{before.InFrames}{before.DipColour}";
            // Kind 24 at either end adds an extra marker after the boundary text.
            flash |= before.Kind == 24;
        }

        ClipTiming? after = index < Count - 1 ? Changes[index] : EdgeAfter;
        if (after is not null and not { Overlaps: true })
        {
            text += $"{StringTable.StringEntry2160()}{Frames[index] - after.OutFrames}{StringTable.StringEntry2161()}{after.OutFrames}{after.DipColour}";
            flash |= after.Kind == 24;
        }

        if (!flash) return text;
        return text + StringTable.StringEntry2036();
    }

    /// <summary>Markers for the non-overlapping transitions inside clip <paramref name="index" /> of the given length.</summary>
    public string DescribeFrame(int index, long length)
    {
        string text = string.Empty;
        ClipTiming? before = index > 0 ? Changes[index - 1] : EdgeBefore;
        if (before is not null and not { Overlaps: true })
            text += $"{StringTable.StringEntry2119()}{before.ToSampleCount(before.InFrames)}";
        ClipTiming? after = index < Count - 1 ? Changes[index] : EdgeAfter;
        if (after is not null and not { Overlaps: true })
        {
            long outSamples = after.ToSampleCount(after.OutFrames);
            // The out marker starts at the sample length minus the out samples, floored at 0 so a
            // short clip never gets a negative position.
            text += $"{StringTable.StringEntry2120()}{Math.Max(0, length - outSamples)}{StringTable.StringEntry2121()}{outSamples}";
        }

        return text;
    }

    /// <summary>The label lines for the whole group, with the annotation lines of each overlapping join.</summary>
    public IReadOnlyList<string> BuildLabels(Func<int, string> label, string output, int width, int height, string prefix = "sq")
    {
        string tag = prefix;
        List<string> lines = [];
        List<string> order = [];
        for (int index = 0; index < Count; index++)
        {
            // Only overlapping joins split a clip into head, body and tail parts. A clip with no
            // overlap on either side gets a single line.
            long lead = index > 0 && Changes[index - 1] is { Overlaps: true } before ? before.Frames : 0;
            long tail = index < Count - 1 && Changes[index] is { Overlaps: true } after ? after.Frames : 0;
            if (lead == 0 && tail == 0)
            {
                lines.Add($"{label(index)}{StringTable.StringEntry2451()}{tag}{StringTable.StringEntry2452()}{index}{StringTable.StringEntry1408()}");
            }
            else
            {
                string head = lead > 0
                    ? $"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry2453()}{index}{StringTable.StringEntry1408()}"
                    : string.Empty;
                string body = $"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry2454()}{index}{StringTable.StringEntry1408()}";
                string end = tail > 0
                    ? $"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry875()}{index}{StringTable.StringEntry1408()}"
                    : string.Empty;
                string parts = head + body + end;
                // The number written here is how many parts the clip is split into: the body, plus
                // one for a head and one for a tail.
                lines.Add($"{label(index)}{StringTable.StringEntry2010()}{1 + (lead > 0 ? 1 : 0) + (tail > 0 ? 1 : 0)}{parts}");
                if (lead > 0)
                    lines.Add($"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry2453()}{index}{StringTable.StringEntry2090()}{lead}{StringTable.StringEntry2455()}{tag}{StringTable.StringEntry662()}{index}{StringTable.StringEntry1408()}");
                lines.Add($"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry2454()}{index}{StringTable.StringEntry2015()}{lead}{StringTable.StringEntry2013()}{Frames[index] - tail}{StringTable.StringEntry2455()}{tag}{StringTable.StringEntry2452()}{index}{StringTable.StringEntry1408()}");
                if (tail > 0)
                    lines.Add($"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry875()}{index}{StringTable.StringEntry2015()}{Frames[index] - tail}{StringTable.StringEntry2455()}{tag}{StringTable.StringEntry2456()}{index}{StringTable.StringEntry1408()}");
            }
        }

        // The order list interleaves each overlapping join's output between the clips it joins.
        // Its count is written into the final line.
        for (int index = 0; index < Count; index++)
        {
            if (index > 0 && Changes[index - 1] is
            {
                Overlaps: true
            } change)
            {
                lines.AddRange(ChartLabelLayout.BuildAnnotationLines(change,
                    $"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry2456()}{index - 1}{StringTable.StringEntry1408()}",
                    $"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry662()}{index}{StringTable.StringEntry1408()}",
                    $"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry1253()}{index}{StringTable.StringEntry1408()}",
                    tag == StringTable.StringEntry2457() ? $"{index}" : $"{tag}{index}", width, height));
                order.Add($"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry1253()}{index}{StringTable.StringEntry1408()}");
            }

            order.Add($"{StringTable.StringEntry811()}{tag}{StringTable.StringEntry2452()}{index}{StringTable.StringEntry1408()}");
        }

        lines.Add($"{string.Concat(order)}{StringTable.StringEntry2021()}{order.Count}{StringTable.StringEntry2022()}{output}");
        return lines;
    }

    /// <summary>One description line per join, chaining each clip into the next.</summary>
    public IReadOnlyList<string> BuildDescriptions(Func<int, string> label, string output)
    {
        List<string> lines = [];
        // A single clip is routed straight to the output with no joins.
        string previous = label(0);
        if (Count == 1)
        {
            lines.Add(previous + StringTable.StringEntry2009() + output);
            return lines;
        }

        for (int index = 1; index < Count; index++)
        {
            // Intermediate results get numbered names, and only the last join writes to the
            // output.
            string next = index != Count - 1
                ? $"{StringTable.StringEntry2458()}{index}{StringTable.StringEntry1408()}"
                : output;
            ClipTiming? change = Changes[index - 1];
            lines.Add(change is not { Overlaps: true }
                ? previous + label(index) + StringTable.StringEntry2459() + next
                : $"{previous}{label(index)}{StringTable.StringEntry2175()}{change.ToSampleCount(change.Frames)}{StringTable.StringEntry2176()}{next}");
            previous = next;
        }

        return lines;
    }

    /// <summary>One line per clip placing it in the shared timeline, and a final line mixing them all.</summary>
    public IReadOnlyList<string> BuildTimecodeText(Func<int, string> label, IReadOnlyList<long> lengths, string output)
    {
        List<string> lines = [];
        List<string> inputs = [];
        long position = 0;
        long longest = 0;
        // The first pass finds where the latest clip ends in samples, so that every track can be
        // padded to the same length in the second pass.
        for (int index = 0; index < Count; index++)
        {
            long overlap = index > 0 && Changes[index - 1] is { Overlaps: true } change
                ? change.ToSampleCount(change.Frames) : 0;
            if (index > 0)
                position -= overlap;
            longest = Math.Max(longest, position + lengths[index]);
            position += lengths[index];
        }

        position = 0;
        for (int index = 0; index < Count; index++)
        {
            long lead = index > 0 && Changes[index - 1] is { Overlaps: true } before
                ? before.ToSampleCount(before.Frames) : 0;
            long tail = index < Count - 1 && Changes[index] is { Overlaps: true } after
                ? after.ToSampleCount(after.Frames) : 0;
            if (index > 0)
                position -= lead;
            List<string> filters = [];
            if (lead > 0)
                filters.Add($"{StringTable.StringEntry2178()}{lead}{StringTable.StringEntry2179()}");
            if (tail > 0)
                filters.Add($"{StringTable.StringEntry2180()}{lengths[index] - tail}{StringTable.StringEntry2121()}{tail}{StringTable.StringEntry2179()}");
            // Clips after the first are delayed by their start position, and the first clip needs
            // no delay.
            if (position > 0)
            {
                filters.Add($"{StringTable.StringEntry2182()}{position}{StringTable.StringEntry2183()}");
                filters.Add(StringTable.StringEntry2184());
            }

            filters.Add(StringTable.StringEntry2011());
            filters.Add($"{StringTable.StringEntry2185()}{longest}");
            lines.Add($"{label(index)}{string.Join(',', filters)}{StringTable.StringEntry2460()}{index}{StringTable.StringEntry1408()}");
            inputs.Add($"{StringTable.StringEntry2461()}{index}");
            position += lengths[index];
        }

        lines.Add(StringTable.StringEntry811() + FilterBuilder2.MixInputs(lines, inputs, StringTable.StringEntry2462()) + StringTable.StringEntry2189() + output);
        return lines;
    }

    private (string Id, FrameSpan Timing) ClipAt(int index) => (idArray[index], Timings[index]);

    private (int Kind, double Seconds) ChangeAt(int index) =>
        Changes[index] is { } change ? (change.Kind, change.Seconds) : (0, 0);

    private (string Id, FrameSpan Timing) SegmentClip(ClipRange segment)
    {
        FrameSpan timing = Timings[segment.Clip];
        // The segment's start frame is appended to the id, so segments cut from the same clip get
        // distinct ids.
        string id = $"{idArray[segment.Clip]}{StringTable.StringEntry1628()}{segment.From}";
        FrameSpan span;
        // A segment covering its whole clip reuses the original timing. Otherwise the source start
        // is moved forward by From / Rate seconds.
        if (segment.From != 0 || segment.Frames != Frames[segment.Clip])
        {
            span = timing with { Start = timing.Start + segment.From / Rate, Frames = segment.Frames };
        }
        else
        {
            span = timing;
        }

        return (id, span);
    }
}
