using System;
using System.Collections.Generic;
using System.Linq;
using App.Layout;
using App.Strings;

namespace Playlists;

/// <summary>
/// Maps positions of one timeline onto another. The map is either a single
/// <see cref="Shift"/> or a sorted list of constant-offset pieces. Sentinel
/// blocks, which are not real pieces, extend the first and last offsets to
/// infinity.
/// </summary>
public sealed class TimeMap : System.IEquatable<TimeMap>
{
    /// <summary>
    /// The map that moves nothing.
    /// </summary>
    public static TimeMap None { get; } = new(0.0);

    /// <summary>Shifts smaller than half a millisecond count as no move.</summary>
    private const double MoveEpsilon = 0.0005;

    private const double TimeEpsilon = 1e-7;

    private readonly Segment[] pieces;

    /// <summary>
    /// Gets the single offset this map applies, or <see langword="null"/> when it
    /// maps piece by piece.
    /// </summary>
    public double? Shift { get; }

    /// <summary>
    /// Gets whether this map moves anything. A piecewise map always does.
    /// </summary>
    public bool Moves => this.Shift is not { } shift || Math.Abs(shift) >= MoveEpsilon;

    /// <summary>A pure shift, without pieces.</summary>
    private TimeMap(double shift)
    {
        this.Shift = shift;
        this.pieces = [];
    }

    private TimeMap(Segment[] pieces)
    {
        this.pieces = pieces;
    }

    /// <summary>
    /// Builds a map from clips. Each clip with positive length becomes a piece that
    /// maps <c>[In, Out)</c> to <c>At + shift</c>. Adjacent pieces with the same
    /// offset are joined. A single resulting piece gives a pure shift.
    /// </summary>
    public static TimeMap FromClips(System.Collections.Generic.IEnumerable<SampleTriple> definition, double shift)
    {
        System.ArgumentNullException.ThrowIfNull(definition, StringTable.aaQ());

        var raw = definition.Where(part => part.Out - part.In > 0.0)
            .Select(part => new Segment(part.In, part.Out, part.At + shift - part.In, Real: true))
            .OrderBy(piece => piece.From).ThenBy(piece => piece.Offset).ToList();
        if (raw.Count == 0) return None;

        // Coalesce the pieces that continue each other with the same offset.
        var pieces = new System.Collections.Generic.List<Segment> { raw[0] };
        foreach (var next in raw.Skip(1))
        {
            var tail = pieces[^1];
            // Pieces join only when they touch within TimeEpsilon and share the offset. For
            // example [0, 5) and [5, 9) with offset 2 become [0, 9) with offset 2.
            if (next.From <= tail.To + TimeEpsilon && Math.Abs(next.Offset - tail.Offset) <= TimeEpsilon)
                pieces[^1] = tail with { To = Math.Max(tail.To, next.To) };
            else
                pieces.Add(next);
        }

        // A single piece after joining needs no sentinels, because a pure shift already reaches to
        // infinity on both sides.
        if (pieces.Count == 1) return new TimeMap(pieces[0].Offset);

        // Uncovered time before the first and after the last piece keeps the
        // offset of the piece next to it.
        var first = pieces[0];
        // The last piece is chosen by greatest To, not by list position, because sorting by From
        // can leave a shorter piece at the end.
        var last = pieces.OrderByDescending(piece => piece.To).First();
        var start = pieces.Min(piece => piece.From + piece.Offset);
        var end = pieces.Max(piece => piece.To + piece.Offset);
        var tiled = new System.Collections.Generic.List<Segment>(pieces.Count + 2)
        {
            new(double.NegativeInfinity, Math.Min(first.From, start - first.Offset), first.Offset, Real: false),
        };
        tiled.AddRange(pieces);
        // The trailing sentinel mirrors the leading one, starting no earlier than where the last
        // offset would overlap the largest mapped end.
        tiled.Add(new Segment(Math.Max(last.To, end - last.Offset), double.PositiveInfinity, last.Offset, Real: false));
        return new TimeMap(tiled.ToArray());
    }

    /// <summary>
    /// Where the position lands on the target timeline, or <see langword="null"/>
    /// when no piece holds it.
    /// </summary>
    public double? MapTime(double position)
    {
        if (this.Shift is { } shift) return position + shift;
        return this.FindPiece(position) is { } piece ? position + piece.Offset : null;
    }

    /// <summary>
    /// Maps a set of ranges onto the target timeline. With a pure shift every range
    /// moves by it. Otherwise each piece carries the ranges it holds. Gaps between
    /// the mapped pieces count as held, and what a piece does not hold is cut away.
    /// Only finite ranges are returned.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<global::App.Layout.Segment> MapCues(System.Collections.Generic.IReadOnlyList<global::App.Layout.Segment> ranges)
    {
        System.ArgumentNullException.ThrowIfNull(ranges, StringTable.aaq());
        if (this.Shift is { } shift)
        {
            // A shift below MoveEpsilon returns the very list passed in, not a copy.
            if (!(Math.Abs(shift) >= MoveEpsilon)) return ranges;
            return ranges.Select(range => new global::App.Layout.Segment(range.Start + shift, range.End + shift)).ToList();
        }

        var held = Merge(ranges.Where(range => range.End > range.Start));
        var mapped = new System.Collections.Generic.List<global::App.Layout.Segment>();
        var dropped = new System.Collections.Generic.List<global::App.Layout.Segment>();
        var targets = new System.Collections.Generic.List<global::App.Layout.Segment>();
        foreach (var piece in this.pieces)
        {
            var span = new global::App.Layout.Segment(piece.From, piece.To);
            targets.Add(Move(span, piece.Offset));
            // Each piece carries the part of the held ranges inside its own span, moved by its
            // offset.
            mapped.AddRange(Clip(held, span).Select(range => Move(range, piece.Offset)));
            // Parts of a piece's span that no range holds are moved too, so they can be cut from
            // what other pieces carry onto the same target time.
            dropped.AddRange(Subtract([span], held).Select(range => Move(range, piece.Offset)));
        }

        var covered = Merge(targets);
        // The gaps between the target spans of neighbouring pieces are added as held, so a cue
        // spanning a removed stretch stays whole.
        for (var index = 1; index < covered.Count; index++)
            mapped.Add(new global::App.Layout.Segment(covered[index - 1].End, covered[index].Start));

        // Sentinel spans are infinite, so any range that reaches into them is dropped here.
        return Subtract(Merge(mapped), Merge(dropped))
            .Where(range => double.IsFinite(range.Start) && double.IsFinite(range.End))
            .ToList();
    }

    /// <summary>
    /// Maps word timings onto the target timeline and orders them by their new
    /// start. A word is placed by the piece that holds its middle, and is dropped
    /// when no piece holds it. A word starts a paragraph when it is first or when
    /// its former paragraph differs from that of the word now before it. The
    /// result also records each word's former index.
    /// </summary>
    public WordSourcePair MapCues(System.Collections.Generic.IReadOnlyList<TimedWord> shaped)
    {
        System.ArgumentNullException.ThrowIfNull(shaped, StringTable.aaR());
        if (this.Shift is { } shift)
        {
            var unchanged = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(0, shaped.Count));
            return Math.Abs(shift) < MoveEpsilon ? new WordSourcePair(shaped, unchanged)
                : new WordSourcePair(shaped.Select(part => part with { Start = part.Start + shift, End = part.End + shift }).ToList(), unchanged);
        }

        // The paragraph number each word had in its original order.
        var group = new int[shaped.Count];
        var paragraph = 0;
        for (var index = 0; index < shaped.Count; index++)
        {
            // The first word always opens paragraph zero whatever its flag says, so numbering
            // starts at zero.
            if (index > 0 && shaped[index].StartsParagraph) paragraph++;
            group[index] = paragraph;
        }

        var moved = new System.Collections.Generic.List<(TimedWord Part, int Index)>();
        for (var index = 0; index < shaped.Count; index++)
        {
            var part = shaped[index];
            // A word with End before Start is measured from Start alone, so its middle never lies
            // before its start.
            var middle = (part.Start + Math.Max(part.Start, part.End)) / 2.0;
            if (this.FindPiece(middle) is not { } placed) continue;
            moved.Add((part with { Start = part.Start + placed.Offset, End = part.End + placed.Offset }, index));
        }

        // Ties on the new start keep the former order, so equal starts come out in a stable
        // sequence.
        var order = moved.OrderBy(entry => entry.Part.Start).ThenBy(entry => entry.Index).ToList();
        var restored = new System.Collections.Generic.List<TimedWord>(order.Count);
        for (var index = 0; index < order.Count; index++)
        {
            // Paragraph breaks come from the former paragraph numbers, not the old flags, so a
            // reordered word that now follows a word of another paragraph gets a break and one
            // that rejoins its own paragraph loses it.
            var starts = index == 0 || !(group[order[index].Index] == group[order[index - 1].Index]);
            restored.Add(order[index].Part with { StartsParagraph = starts });
        }

        return new WordSourcePair(restored, order.Select(entry => entry.Index).ToArray());
    }

    /// <summary>
    /// Maps an audio level envelope onto the target timeline frame by frame.
    /// Frames that land on the same target frame are combined as the root of
    /// their summed squares. Returns <see langword="null"/> for a
    /// <see langword="null"/> envelope.
    /// </summary>
    public Envelope MapWaveform(Envelope picture)
    {
        if (picture is null) return null;
        if (this.Shift is { } shift)
        {
            return Math.Abs(shift) < MoveEpsilon ? picture : picture.ShiftBy(shift);
        }

        var frame = picture.FrameSeconds;
        var levels = picture.Levels;
        var segments = new System.Collections.Generic.List<(int Start, int End, int Delta)>();
        var raster = 0;
        var fixedEnd = frame;
        foreach (var piece in this.pieces)
        {
            // Pieces are turned into frame indices by rounding and clamped to the envelope, so a
            // piece shorter than half a frame may give no frames at all.
            var from = double.IsNegativeInfinity(piece.From) ? 0 : Math.Clamp((int)Math.Round(piece.From / frame), 0, levels.Count);
            var to = double.IsPositiveInfinity(piece.To) ? levels.Count : Math.Clamp((int)Math.Round(piece.To / frame), 0, levels.Count);
            // The offset is rounded to whole frames, so target frames keep the source frame
            // length.
            var delta = (int)Math.Round(piece.Offset / frame);
            // Runs that land entirely before target frame zero are skipped.
            if (to <= from || to + delta <= 0) continue;
            segments.Add((from, to, delta));
            raster = Math.Max(raster, to + delta);
            // The target sound length is the furthest mapped end, with each piece limited to the
            // source sound length.
            fixedEnd = Math.Max(fixedEnd, Math.Min(piece.To, picture.SoundSeconds) + piece.Offset);
        }

        // At least one frame is allocated, so an empty result still yields a valid envelope.
        var fill = new float[Math.Max(1, raster)];
        var filled = new bool[fill.Length];
        foreach (var (start, end, delta) in segments)
            for (var frame0 = Math.Max(start, -delta); frame0 < end; frame0++)
            {
                var target = frame0 + delta;
                var level = levels[frame0];
                // Levels from several source frames on one target frame are combined as the root
                // of summed squares, so two frames of 0.3 and 0.4 give 0.5.
                fill[target] = filled[target] ? (float)Math.Sqrt(((double)fill[target] * fill[target]) + ((double)level * level)) : level;
                filled[target] = true;
            }

        return new Envelope(fill, frame, fixedEnd);
    }

    /// <inheritdoc/>
    public bool Equals(TimeMap other) =>
        other is not null
        && System.Nullable.Equals(this.Shift, other.Shift)
        && this.pieces.AsSpan().SequenceEqual(other.pieces);

    /// <inheritdoc/>
    public override bool Equals(object obj) => obj is TimeMap other && this.Equals(other);

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        var hash = new System.HashCode();
        hash.Add(this.Shift);
        foreach (var piece in this.pieces) hash.Add(piece);
        return hash.ToHashCode();
    }

    /// <summary>The real piece holding this position, or failing that the sentinel block it falls in.</summary>
    private Segment? FindPiece(double position)
    {
        // Real pieces are searched first, so a position that a sentinel block overlaps still maps
        // through the real piece.
        foreach (var piece in this.pieces)
            if (piece.Real && position >= piece.From && position < piece.To) return piece;
        foreach (var piece in this.pieces)
            if (!piece.Real && position >= piece.From && position < piece.To) return piece;
        return null;
    }

    private static global::App.Layout.Segment Move(global::App.Layout.Segment range, double offset) =>
        new(range.Start + offset, range.End + offset);

    /// <summary>Sorts the non-empty ranges and joins those that touch or overlap.</summary>
    private static System.Collections.Generic.List<global::App.Layout.Segment> Merge(System.Collections.Generic.IEnumerable<global::App.Layout.Segment> ranges)
    {
        var merged = new System.Collections.Generic.List<global::App.Layout.Segment>();
        foreach (var range in ranges.Where(range => range.End > range.Start).OrderBy(range => range.Start))
        {
            if (merged.Count > 0)
            {
                var joined = range.Start;
                var last = merged[^1];
                // Ranges that only touch, with start equal to the previous end, are joined as
                // well.
                if (joined <= last.End)
                {
                    merged[^1] = merged[^1] with { End = Math.Max(merged[^1].End, range.End) };
                    continue;
                }
            }
            merged.Add(range);
        }

        return merged;
    }

    /// <summary>The sorted ranges clipped to the window.</summary>
    private static System.Collections.Generic.IEnumerable<global::App.Layout.Segment> Clip(System.Collections.Generic.List<global::App.Layout.Segment> ranges, global::App.Layout.Segment window)
    {
        foreach (var range in ranges.Where(range => range.End > range.Start && range.Start < range.End))
        {
            if (range.End <= window.Start) continue;
            // The ranges are sorted by start, so once one starts at or after the window end, none
            // later can overlap it.
            if (range.Start >= window.End) break;
            yield return new global::App.Layout.Segment(Math.Max(range.Start, window.Start), Math.Min(range.End, window.End));
        }
    }

    /// <summary>Cuts the sorted, disjoint cuts away from the stretches.</summary>
    private static System.Collections.Generic.List<global::App.Layout.Segment> Subtract(
        System.Collections.Generic.List<global::App.Layout.Segment> stretches,
        System.Collections.Generic.List<global::App.Layout.Segment> cuts)
    {
        var remainder = new System.Collections.Generic.List<global::App.Layout.Segment>();
        foreach (var stretch in stretches)
        {
            var start = stretch.Start;
            foreach (var cut in cuts)
            {
                // Cuts are sorted and disjoint, so one lying wholly before the current start is
                // skipped and the walk goes on.
                if (cut.End <= start) continue;
                if (cut.Start >= stretch.End) break;
                if (cut.Start > start) remainder.Add(new global::App.Layout.Segment(start, cut.Start));
                start = Math.Max(start, cut.End);
                if (start >= stretch.End) break;
            }

            if (start < stretch.End) remainder.Add(new global::App.Layout.Segment(start, stretch.End));
        }

        return remainder;
    }

    /// <summary>
    /// One constant-offset run of the map: <c>[From, To)</c> is moved by
    /// <see cref="Offset"/>. <c>Real == false</c> marks an uncovered block.
    /// </summary>
    private readonly record struct Segment(double From, double To, double Offset, bool Real);
}
