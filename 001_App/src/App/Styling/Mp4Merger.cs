/*
 * Joins MP4 clips into one file without re-encoding. Each input group is read into a TrackData:
 * Mp4FileReader parses one file's sample tables, and LoadTracks appends them with sample numbers,
 * times and chunk positions shifted past the clips already merged. MediaCopy then writes the first
 * input's ftyp and a 64-bit mdat header, and copies every track's chunks ordered by decode time,
 * recording each new file position in the track's Offsets. Only after that copy can
 * ProjectMetadata build the moov, because the co64 tables it writes come from those recorded
 * positions. Box bytes are built through BuildBox, FullBox and Put, and child boxes are walked
 * with ForEachBox.
 */
using System.Buffers.Binary;
using System.Text;
using App.Strings;

namespace App.Styling;

/// <summary>
/// Joins MP4 clips that share their codec settings without re-encoding. Each group of inputs becomes one
/// track. Their sample tables (<c>stts</c>/<c>stss</c>/<c>stsc</c>/<c>stsz</c>) are merged. The chunks of all
/// tracks are copied, ordered by decode time, into one 64-bit <c>mdat</c>, and their new positions are written
/// as a <c>co64</c> table. The merged <c>moov</c> is written after the data. <c>tkhd</c> and <c>mdhd</c> get
/// the new durations, and edit lists (<c>edts</c>) are dropped.
/// </summary>
public static partial class Mp4Merger
{
    /// <summary>One source file with an optional cap on the number of samples taken from it.</summary>
    public readonly record struct MergeInput(string Path, long? Samples = null);

    /// <summary>A run of samples in a source file: where it lies, its byte size and its decode time.</summary>
    private sealed record ChunkInfo(string Path, long Offset, long Size, long Start);

    /// <summary>
    /// Join <paramref name="parts"/> and then <paramref name="audioParts"/>, each group into one track, into
    /// <paramref name="outputPath"/>. Both paths must be validated and access-checked by the caller and must
    /// not overlap.
    /// </summary>
    /// <returns><c>true</c> on success; otherwise <c>false</c>, with <paramref name="problem"/> describing why.</returns>
    public static bool TryMerge(IReadOnlyList<MergeInput> parts, IReadOnlyList<MergeInput> audioParts,
                                string outputPath, out string? problem)
    {
        try
        {
            // Groups are loaded in order (video parts, then audio parts) and track IDs come from
            // list position, so an empty video group makes the audio track number 1.
            List<TrackData> tracks = [];
            foreach (IReadOnlyList<MergeInput> group in new[] { parts, audioParts })
            {
                if (group.Count == 0) continue;
                // LoadTracks sets problem itself when it fails, so that message is returned
                // unchanged.
                TrackData? combined = TrackData.LoadTracks(group, out problem);
                if (combined is null) return false;
                tracks.Add(combined);
            }
            // Reached only when both groups are empty.
            if (tracks.Count == 0) { problem = "There was nothing to join."; return false; }

            // Any of the caught exception types thrown while writing is turned into a false result
            // with its message.
            MediaCopy(tracks, outputPath);
            problem = null;
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException
                                          or ArgumentException or OverflowException)
        {
            problem = error.Message;
            // Best-effort removal of the output path; IO and access errors here are ignored so the
            // first error's message is what the caller sees.
            try { File.Delete(outputPath); } catch (Exception deleteError) when (deleteError is IOException or UnauthorizedAccessException) { }
            return false;
        }
    }

    // ---- writer ------------------------------------------------------------

    private static void MediaCopy(List<TrackData> tracks, string outputPath)
    {
        // Flattens all tracks' chunks into one list ordered by decode time in seconds, with ties
        // broken by track ID. Example: a video chunk starting at 90000 in timescale 90000 and an
        // audio chunk starting at 48000 in timescale 48000 both sort at 1.0 s, so the video chunk
        // (ID 1) is written first. OrderBy is stable, so each track's chunks keep their appended
        // order, which the co64 table relies on.
        var contributions = tracks
            .SelectMany(static (track, index) => track.Chunks.Select(chunk =>
                new { Id = index + 1, Chunk = chunk,
                      Seconds = (double)chunk.Start / track.Timescale }))
            .OrderBy(static item => item.Seconds)
            .ThenBy(static item => item.Id)
            .ToList();
        // Writing goes to a temporary path that is only moved onto outputPath once the whole file
        // has been written.
        string temp = outputPath + EvteFenStrings.FastJoinExtension;
        // One read stream is kept open per source path and reused for all of that file's chunks;
        // the finally block disposes them.
        var outputs = new Dictionary<string, FileStream>(StringComparer.Ordinal);
        try
        {
            using (FileStream writer = new(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                // The merged file takes its ftyp from the first track's first input.
                writer.Write(tracks[0].Ftyp);
                // The mdat header is 16 bytes: a size field of 1, the four-character type, then an
                // 8-byte large size. The large size is patched once the data length is known.
                long mdatStart = writer.Position;
                Span<byte> word = stackalloc byte[16];
                BinaryPrimitives.WriteUInt32BigEndian(word, 1);
                Encoding.ASCII.GetBytes(EvteFenStrings.FastJoinFourCc.AsSpan(), word[4..8]);
                writer.Write(word);
                byte[] buffer = new byte[1 << 20];
                foreach (var entry in contributions)
                {
                    TrackData track = tracks[entry.Id - 1];
                    ChunkInfo chunk = entry.Chunk;
                    if (!outputs.TryGetValue(chunk.Path, out FileStream? reader))
                    {
                        reader = new FileStream(chunk.Path, FileMode.Open, FileAccess.Read,
                            FileShare.Read, 64 * 1024);
                        outputs[chunk.Path] = reader;
                    }
                    // The chunk's new offset is recorded before its bytes are written, in the same
                    // order as the track's Chunks, so co64 entry i matches chunk i.
                    track.Offsets.Add(writer.Position);
                    reader.Position = chunk.Offset;
                    long remaining = chunk.Size;
                    while (remaining > 0)
                    {
                        // Copies in pieces of at most 1 MiB. The cast is safe because the minimum
                        // is never larger than the buffer length.
                        int count = reader.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                        // A read of zero bytes before the chunk's recorded size is reached means
                        // the source is shorter than its tables say.
                        if (count <= 0) throw new InvalidDataException(EvteFenStrings.FastJoinChunkRead);
                        writer.Write(buffer, 0, count);
                        remaining -= count;
                    }
                }
                long end = writer.Position;
                // Seeks back to the large-size field and writes the mdat length, which counts its
                // 16-byte header and all copied chunks.
                writer.Position = mdatStart + 8;
                BinaryPrimitives.WriteUInt64BigEndian(word[..8], (ulong)(end - mdatStart));
                writer.Write(word[..8]);
                writer.Position = end;
                // moov is written after mdat because its co64 table needs the offsets collected
                // during the copy.
                writer.Write(ProjectMetadata(tracks));
            }
            // The move replaces an existing output. The later delete of temp then finds nothing to
            // remove.
            File.Move(temp, outputPath, overwrite: true);
        }
        finally
        {
            // The finally block runs on success and on failure. It closes every source stream and
            // removes a leftover temp file, ignoring IO and access errors.
            foreach (FileStream handle in outputs.Values) handle.Dispose();
            try { File.Delete(temp); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The merged <c>moov</c>: the first input's <c>mvhd</c> with the longest track's duration and the next
    /// track ID, then one <c>trak</c> per track.
    /// </summary>
    private static byte[] ProjectMetadata(IReadOnlyList<TrackData> tracks)
    {
        TrackData first = tracks[0];
        // Each track duration is converted into the movie timescale, and the longest one wins.
        // Example: 180000 ticks at 90000 Hz with a movie timescale of 1000 gives 2000.
        long movieDuration = tracks.Max(t => t.Duration * first.MovieTimescale / t.Timescale);
        var children = new List<byte[]>
        {
            WithDurationAndNextId(first.MvhdBox, (ulong)movieDuration, (uint)(tracks.Count + 1)),
        };
        for (int i = 0; i < tracks.Count; i++)
            children.Add(tracks[i].BuildTrak(i + 1, (ulong)(tracks[i].Duration * first.MovieTimescale / tracks[i].Timescale)));
        return BuildBox("moov", children);
    }

    /// <summary>
    /// <c>mvhd</c>: the duration lives at byte 24 (v0) or 32 (v1) and the last four bytes hold
    /// <c>next_track_ID</c> — the only header fields that change.
    /// </summary>
    private static byte[] WithDurationAndNextId(byte[] box, ulong duration, uint nextId)
    {
        // Works on a copy, so the first input's MvhdBox stays unchanged for any later use.
        byte[] result = (byte[])box.Clone();
        // Byte 8 is the full-box version. Version 1 uses 64-bit times, which moves the duration
        // from byte 24 to byte 32.
        if (result[8] == 1)
            BinaryPrimitives.WriteUInt64BigEndian(result.AsSpan(32), duration);
        else
            BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(24), checked((uint)duration));
        // next_track_ID is set to one past the number of tracks written, for example 3 when there
        // are video and audio tracks.
        BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(result.Length - 4), nextId);
        return result;
    }

    // ---- container box helpers --------------------------------------------

    internal static byte[] BuildBox(string type, IEnumerable<byte[]> children)
    {
        // A List argument is used directly. Any other sequence is copied once, so it is only
        // enumerated one time.
        List<byte[]> list = children is List<byte[]> concrete ? concrete : [.. children];
        int size = 8 + list.Sum(static c => c.Length);
        byte[] result = new byte[size];
        // The checked cast throws OverflowException when a box exceeds 4 GiB, and TryMerge reports
        // that as a failure.
        BinaryPrimitives.WriteUInt32BigEndian(result, checked((uint)size));
        Encoding.ASCII.GetBytes(type.AsSpan(), result.AsSpan(4, 4));
        int position = 8;
        foreach (byte[] child in list)
        {
            child.CopyTo(result, position);
            position += child.Length;
        }
        return result;
    }

    private static byte[] FullBox(string type, uint version, Action<BinaryWriter> body)
    {
        using MemoryStream stream = new();
        using (BinaryWriter writer = new(stream, Encoding.ASCII, leaveOpen: true))
        {
            // The single 32-bit word holds the version in its high byte and the flags below it.
            // Every call here passes 0, so all four bytes are zero.
            Put(writer, version);
            body(writer);
        }
        // The body written by the callback becomes the only child, so the box is 8 header bytes
        // plus 4 version/flags bytes plus the body.
        return BuildBox(type, [stream.ToArray()]);
    }

    /// <summary>
    /// BinaryWriter writes integers little-endian, so MP4's big-endian fields are encoded by hand
    /// and written as raw bytes.
    /// </summary>
    private static void Put(BinaryWriter writer, uint value)
    {
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(word, value);
        writer.Write(word);
    }

    private static void Put(BinaryWriter writer, ulong value)
    {
        Span<byte> word = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(word, value);
        writer.Write(word);
    }

    /// <summary>The child boxes of <paramref name="source"/>, each with its type and its complete bytes.</summary>
    private static IEnumerable<(string Type, byte[] Box)> ForEachBox(byte[] source)
    {
        // Starts at 8 to skip the parent's own size and type, so the parent must be a plain box
        // whose children begin right after its header.
        int offset = 8;
        while (offset + 8 <= source.Length)
        {
            long length = BinaryPrimitives.ReadUInt32BigEndian(source.AsSpan(offset));
            string type = Encoding.ASCII.GetString(source, offset + 4, 4);
            // A size of 1 means a 64-bit size follows the type; a size of 0 means the box runs to
            // the end of the parent.
            if (length == 1) length = (long)BinaryPrimitives.ReadUInt64BigEndian(source.AsSpan(offset + 8));
            else if (length == 0) length = source.Length - offset;
            // Stops at the first size that is smaller than a header or runs past the parent,
            // instead of throwing.
            if (length < 8 || offset + length > source.Length) yield break;
            yield return (type, source.AsSpan(offset, (int)length).ToArray());
            offset += (int)length;
        }
    }

    /// <summary>The per-track state accumulated while walking the source layouts.</summary>
    private sealed class TrackData
    {
        /// <summary>
        /// Ftyp, MvhdBox, MovieTimescale and Trak0 come from the group's first input and are used
        /// as templates for the output.
        /// </summary>
        public required byte[] Ftyp { get; init; }
        public required byte[] MvhdBox { get; init; }
        public required long MovieTimescale { get; init; }
        public required byte[] Trak0 { get; init; }
        public required byte[] StsdBox { get; init; }
        public required long Timescale { get; init; }
        /// <summary>
        /// Total media duration appended so far, in the track timescale. Append also adds it to
        /// each new file's chunk times, which shifts them past the earlier clips.
        /// </summary>
        public long Duration { get; set; }
        /// <summary><c>stts</c> as (count, delta) pairs, run-length merged across files.</summary>
        public List<(uint, uint)> SttsEntries { get; } = [];
        /// <summary><c>stss</c> keyframes (1-based), renumbered across files.</summary>
        public List<uint>? SyncSamples { get; set; }
        /// <summary>
        /// Per-sample sizes, filled only when ConstantSize is 0.
        /// </summary>
        public List<uint> Sizes { get; } = [];
        public uint ConstantSize { get; set; }
        /// <summary>
        /// Samples merged so far. Append adds it to each keyframe number of the next file.
        /// </summary>
        public long SampleCount { get; set; }
        /// <summary><c>stsc</c> as (first-chunk, samples-per-chunk, description-index) triples.</summary>
        public List<(uint, uint, uint)> StscEntries { get; } = [];
        /// <summary>
        /// Chunks in the order they were appended. MediaCopy reads each one from its source and
        /// records its new position in Offsets.
        /// </summary>
        public List<ChunkInfo> Chunks { get; } = [];
        public List<long> Offsets { get; } = [];

        /// <summary>
        /// Every part must share the first part's sample description bytes, timescale and constant
        /// sample size. The first part is compared with itself and always matches.
        /// </summary>
        public static TrackData? LoadTracks(IReadOnlyList<MergeInput> parts, out string? problem)
        {
            TrackData? result = null;
            foreach (MergeInput part in parts)
            {
                Mp4FileReader analysis = Mp4FileReader.Analyze(part.Path);
                if (analysis.Problem is { } clipProblem)
                {
                    problem = $"{Path.GetFileName(part.Path)}: {clipProblem}";
                    return null;
                }
                // The first readable part creates the track and becomes its template.
                if (result is null)
                {
                    result = new TrackData
                    {
                        Ftyp = analysis.Ftyp, MvhdBox = analysis.MvhdBox, MovieTimescale = analysis.MovieTimescale,
                        Trak0 = analysis.Trak, StsdBox = analysis.StsdBox!, Timescale = analysis.Timescale,
                        ConstantSize = analysis.ConstantSize,
                    };
                }
                if (!analysis.StsdBox.AsSpan().SequenceEqual(result.StsdBox) || analysis.Timescale != result.Timescale
                    || analysis.ConstantSize != result.ConstantSize)
                {
                    problem = $"{Path.GetFileName(part.Path)} differs in codec or timescale from the first clip.";
                    return null;
                }
                // When Samples is set, only that many samples are taken from the start of the
                // clip. Example: Samples = 30 on a clip with 100 samples keeps the first 30, while
                // Samples = 120 fails with the message below.
                long take = Math.Min(part.Samples ?? analysis.SampleCount, analysis.SampleCount);
                if (part.Samples is { } wanted && analysis.SampleCount < wanted)
                {
                    problem = $"{Path.GetFileName(part.Path)} has {analysis.SampleCount} samples but {wanted} were requested.";
                    return null;
                }
                // Parts are appended in list order, so each part's times and sample numbers are
                // shifted past all earlier parts.
                result.Append(analysis, part.Path, take);
            }
            problem = null;
            return result;
        }

        /// <summary>Append the first <paramref name="count"/> samples of <paramref name="analysis"/>.</summary>
        private void Append(Mp4FileReader analysis, string path, long count)
        {
            // Timing (stts): take the runs that cover `count` samples.
            long remaining = count;
            long durationAdd = 0;
            // Example: runs (10, 512) and (5, 1024) with count = 12 add (10, 512) and (2, 1024),
            // and increase the duration by 10·512 + 2·1024 = 7168.
            foreach ((uint n, uint delta) in analysis.SttsEntries)
            {
                if (remaining <= 0) break;
                uint run = (uint)Math.Min(n, remaining);
                AddStts(run, delta);
                durationAdd += (long)run * delta;
                remaining -= run;
            }
            // Keyframes (stss) within the kept samples, numbered after the samples already merged.
            if (analysis.SyncSamples is not null)
            {
                // The merged track gets an stss as soon as any part has one. Parts without one add
                // no entries.
                SyncSamples ??= [];
                // Keyframe numbers are 1-based, so a keyframe numbered count is still kept. With
                // 30 samples already merged, this file's keyframe 1 becomes 31.
                SyncSamples.AddRange(analysis.SyncSamples.Where(number => number <= count)
                                     .Select(number => checked((uint)(number + SampleCount))));
            }
            // Chunk layout (stsc): walk the chunks that cover `count` samples, recording each kept
            // chunk's source location, byte size and decode time.
            long skip = 0;
            foreach ((long offset, uint sampleCount) in analysis.EnumerateChunks())
            {
                if (skip >= count) break;
                // The last kept chunk can be cut short. Example: chunks of 10 samples with count =
                // 25 keep 10, 10 and 5.
                uint keep = (uint)Math.Min(sampleCount, count - skip);
                long size = 0;
                for (int i = 0; i < keep; i++)
                {
                    uint one = analysis.GetSampleSize(skip + i);
                    size += one;
                    // Sizes are collected only for variable-size tracks. A constant-size track
                    // writes no per-sample table.
                    if (ConstantSize == 0) Sizes.Add(one);
                }
                // Decode time of the chunk's first sample in this file plus the duration of all
                // earlier parts, in the track timescale.
                long decode = analysis.GetSampleTime(skip) + Duration;
                Chunks.Add(new ChunkInfo(path, offset, size, decode));
                uint firstChunk = (uint)Chunks.Count; // 1-based, first chunk of this run
                // A new stsc entry starts only when samples-per-chunk changes. Example: chunks
                // keeping 5, 5 and 3 give (1, 5, 1) and (3, 3, 1). The description index is always
                // 1 because every part shares one stsd.
                if (StscEntries.Count == 0 || StscEntries[^1].Item2 != keep)
                    StscEntries.Add((firstChunk, keep, 1));
                skip += keep;
            }
            // These totals are updated last, because the keyframe and chunk-time steps above need
            // the values from before this file.
            SampleCount += count;
            Duration += durationAdd;
        }

        private void AddStts(uint count, uint delta)
        {
            // Neighbouring runs with the same delta are joined. Example: (10, 512) followed by
            // (10, 512) becomes (20, 512).
            if (SttsEntries.Count > 0 && SttsEntries[^1].Item2 == delta)
                SttsEntries[^1] = (SttsEntries[^1].Item1 + count, delta);
            else
                SttsEntries.Add((count, delta));
        }

        /// <summary>
        /// The merged track: <c>tkhd</c> gets the new track ID and duration, <c>edts</c> is dropped, and
        /// the media boxes are rebuilt; every other box ships as the first input's bytes.
        /// </summary>
        public byte[] BuildTrak(int trackId, ulong duration)
        {
            List<byte[]> children = [];
            // Walks the first input's trak and keeps its boxes in their original order.
            foreach ((string type, byte[] box) in ForEachBox(Trak0))
            {
                // The box of type StringTable.Text4101() gets the new ID and duration, and the
                // StringTable.Text4102() box is left out.
                if (type == StringTable.Text4101())
                    children.Add(WithTrackIdAndDuration(box, (uint)trackId, duration));
                else if (type == StringTable.Text4102())
                    continue;
                else if (type == "mdia")
                    children.Add(BuildMdia(box));
                else
                    children.Add(box);
            }
            return BuildBox("trak", children);
        }

        /// <summary>
        /// Only the box of type StringTable.Text4103() and minf change; every other mdia child is
        /// copied unchanged.
        /// </summary>
        private byte[] BuildMdia(byte[] mdia)
        {
            List<byte[]> children = [];
            foreach ((string type, byte[] box) in ForEachBox(mdia))
            {
                byte[] child;
                // The duration written here is the merged Duration in the track's own timescale,
                // not the movie timescale.
                if (type == StringTable.Text4103())
                    child = WithDuration(box, (ulong)Duration);
                else if (type == "minf")
                    child = BuildMinf(box);
                else
                    child = box;
                children.Add(child);
            }
            return BuildBox("mdia", children);
        }

        /// <summary>
        /// The first input's stbl is replaced whole by the merged tables; the other minf children
        /// are kept as they are.
        /// </summary>
        private byte[] BuildMinf(byte[] minf)
        {
            List<byte[]> children = [];
            foreach ((string type, byte[] box) in ForEachBox(minf))
                children.Add(type == "stbl" ? BuildStbl() : box);
            return BuildBox("minf", children);
        }

        /// <summary>
        /// The child order is stsd, stts, the optional stss, stsc, stsz and co64.
        /// </summary>
        private byte[] BuildStbl()
        {
            List<byte[]> children =
            [
                StsdBox, // identical across files
                FullBox("stts", 0, w =>
                {
                    Put(w, (uint)SttsEntries.Count);
                    foreach ((uint count, uint delta) in SttsEntries)
                    {
                        Put(w, count);
                        Put(w, delta);
                    }
                }),
            ];
            // The list is copied to a local so the lambda uses the same list value that was
            // checked for null.
            List<uint>? syncSamples = SyncSamples;
            if (syncSamples is not null)
                children.Add(FullBox("stss", 0, w =>
                {
                    Put(w, (uint)syncSamples.Count);
                    foreach (uint number in syncSamples) Put(w, number);
                }));
            children.Add(FullBox("stsc", 0, w =>
            {
                Put(w, (uint)StscEntries.Count);
                foreach ((uint first, uint samples, uint description) in StscEntries)
                {
                    Put(w, first);
                    Put(w, samples);
                    Put(w, description);
                }
            }));
            children.Add(FullBox("stsz", 0, w =>
            {
                // A nonzero constant size writes no per-sample entries. The checked cast throws
                // OverflowException when the sample count exceeds 32 bits.
                Put(w, ConstantSize);
                Put(w, checked((uint)SampleCount));
                if (ConstantSize == 0)
                    foreach (uint size in Sizes) Put(w, size);
            }));
            // Chunk offsets are always written as 64-bit co64 entries, whatever the source files
            // used.
            children.Add(FullBox("co64", 0, w =>
            {
                Put(w, (uint)Offsets.Count);
                foreach (long offset in Offsets) Put(w, (ulong)offset);
            }));
            return BuildBox("stbl", children);
        }

        /// <summary>Copy a <c>tkhd</c> box with a new track ID and duration (in the movie timescale).</summary>
        private static byte[] WithTrackIdAndDuration(byte[] box, uint trackId, ulong duration)
        {
            byte[] result = (byte[])box.Clone();
            // In version 1 the creation and modification times take 8 bytes each, so track_ID
            // moves from byte 20 to 28 and duration from 28 to 36.
            if (result[8] == 1)
            {
                BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(28), trackId);
                BinaryPrimitives.WriteUInt64BigEndian(result.AsSpan(36), duration);
            }
            else
            {
                BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(20), trackId);
                BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(28), checked((uint)duration));
            }
            return result;
        }

        /// <summary>Copy an <c>mdhd</c> box (<c>duration</c> in the media timescale) with a new duration.</summary>
        private static byte[] WithDuration(byte[] box, ulong duration)
        {
            // This uses the same layout as mvhd: the duration is at byte 24 in version 0 and at
            // byte 32 in version 1.
            byte[] result = (byte[])box.Clone();
            if (result[8] == 1)
                BinaryPrimitives.WriteUInt64BigEndian(result.AsSpan(32), duration);
            else
                BinaryPrimitives.WriteUInt32BigEndian(result.AsSpan(24), checked((uint)duration));
            return result;
        }
    }

    /// <summary>The boxes and sample tables read from one source file.</summary>
    private sealed partial class Mp4FileReader
    {
        /// <summary>
        /// Non-null when the file can't be joined. The other members are then not to be used.
        /// </summary>
        public string? Problem { get; private init; }
        public byte[] Ftyp { get; private set; } = null!;
        public byte[] MvhdBox { get; private set; } = null!;
        public long MovieTimescale { get; private set; }
        public byte[] Trak { get; private set; } = null!;
        public byte[]? StsdBox { get; private set; }
        public long Timescale { get; private set; }
        public List<(uint, uint)> SttsEntries { get; } = [];
        public List<uint>? SyncSamples { get; private set; }
        public uint ConstantSize { get; private set; }
        public List<uint> Sizes { get; } = [];
        public long SampleCount { get; private set; }
        public List<(uint, uint, uint)> StscEntries { get; } = [];
        /// <summary>
        /// Chunk file offsets from either the 32-bit or the 64-bit table, in chunk order.
        /// </summary>
        public List<long> ChunkOffsets { get; } = [];

        /// <summary>Read the sample tables of a <c>trak</c> box; returns a problem, or <c>null</c>.</summary>
        private string? Parse(byte[] trak)
        {
            byte[]? mdia = null;
            foreach ((string type, byte[] box) in ForEachBox(trak))
            {
                // A trak is refused when its StringTable.Text4102() box holds anything other than
                // a plain edit list.
                if (type == StringTable.Text4102() && !HasPlainEditList(box))
                    return StringTable.Text4115();
                if (type == "mdia")
                    mdia = box;
            }
            if (mdia is null)
                return StringTable.Text4116();

            byte[]? stbl = null;
            foreach ((string type, byte[] box) in ForEachBox(mdia))
            {
                // The timescale is read at byte 28 in version 1 and at byte 20 in version 0. The
                // length check guards the version byte.
                if (type == StringTable.Text4103())
                    Timescale = BinaryPrimitives.ReadUInt32BigEndian(box.AsSpan(box.Length > 8 && box[8] == 1 ? 28 : 20));
                else if (type == "minf")
                    stbl = ForEachBox(box).FirstOrDefault(static child => child.Type == "stbl").Box;
            }
            // A missing stbl or a zero timescale stops parsing. A zero timescale would otherwise
            // divide by zero when times are converted.
            if (stbl is null || Timescale <= 0)
                return StringTable.Text4117();

            foreach ((string type, byte[] box) in ForEachBox(stbl))
            {
                // Each sample-table box body starts after the 8-byte header and the 4-byte
                // version/flags word.
                Span<byte> body = box.AsSpan(12);
                if (type == StringTable.Text4118())
                {
                    // Only a single sample description is accepted, which is why every merged stsc
                    // entry uses description index 1.
                    if (BinaryPrimitives.ReadUInt32BigEndian(body) != 1)
                        return StringTable.Text4119();
                    StsdBox = box;
                }
                else if (type == "stts")
                {
                    int entries = EntryCount(body, 8);
                    for (int i = 0; i < entries; i++)
                        SttsEntries.Add((BinaryPrimitives.ReadUInt32BigEndian(body[(4 + i * 8)..]),
                                         BinaryPrimitives.ReadUInt32BigEndian(body[(8 + i * 8)..])));
                }
                else if (type == StringTable.vi())
                {
                    // A box of type StringTable.vi() ends parsing with a problem.
                    return StringTable.Text4120();
                }
                else if (type == "stss")
                {
                    SyncSamples = [];
                    int entries = EntryCount(body, 4);
                    for (int i = 0; i < entries; i++)
                        SyncSamples.Add(BinaryPrimitives.ReadUInt32BigEndian(body[(4 + i * 4)..]));
                }
                else if (type == "stsz")
                {
                    // The first word is the constant sample size and the second the sample count.
                    // A per-sample table follows only when the size is 0.
                    ConstantSize = BinaryPrimitives.ReadUInt32BigEndian(body);
                    if (ConstantSize != 0)
                    {
                        SampleCount = BinaryPrimitives.ReadUInt32BigEndian(body[4..]);
                        continue;
                    }
                    // The count is checked against the bytes after the size field, and the entries
                    // start 8 bytes into the body.
                    SampleCount = EntryCount(body[4..], 4);
                    for (int i = 0; i < SampleCount; i++)
                        Sizes.Add(BinaryPrimitives.ReadUInt32BigEndian(body[(8 + i * 4)..]));
                }
                else if (type == "stsc")
                {
                    int entries = EntryCount(body, 12);
                    for (int i = 0; i < entries; i++)
                    {
                        Span<byte> entry = body[(4 + i * 12)..];
                        StscEntries.Add((BinaryPrimitives.ReadUInt32BigEndian(entry),
                                         BinaryPrimitives.ReadUInt32BigEndian(entry[4..]),
                                         BinaryPrimitives.ReadUInt32BigEndian(entry[8..])));
                    }
                }
                else if (type == StringTable.Text4076())
                {
                    int entries = EntryCount(body, 4);
                    for (int i = 0; i < entries; i++)
                        ChunkOffsets.Add(BinaryPrimitives.ReadUInt32BigEndian(body[(4 + i * 4)..]));
                }
                else if (type == "co64")
                {
                    int entries = EntryCount(body, 8);
                    for (int i = 0; i < entries; i++)
                        ChunkOffsets.Add((long)BinaryPrimitives.ReadUInt64BigEndian(body[(4 + i * 8)..]));
                }
            }
            // Every table needed to locate and time the samples must be present and non-empty.
            if (StsdBox is null || SttsEntries.Count == 0 || StscEntries.Count == 0 || ChunkOffsets.Count == 0 || SampleCount == 0)
                return StringTable.Text4121();
            if (StscEntries[0].Item1 != 1)
                throw new InvalidDataException("The first sample-to-chunk entry does not start at chunk 1.");
            // The stts runs must cover exactly the samples listed in stsz, or GetSampleTime and
            // Append would walk past the data.
            if (SttsEntries.Sum(static entry => (long)entry.Item1) != SampleCount)
                return StringTable.Text4122();
            return null;
        }

        /// <summary>The entry count at the start of <paramref name="body"/>, checked against the bytes that follow it.</summary>
        private static int EntryCount(ReadOnlySpan<byte> body, int entrySize)
        {
            uint count = BinaryPrimitives.ReadUInt32BigEndian(body);
            // Example: a 20-byte body with 8-byte entries allows at most (20 − 4) / 8 = 2 entries,
            // so a count of 3 throws.
            if (count > (uint)((body.Length - 4) / entrySize))
                throw new InvalidDataException("A sample table is shorter than its entry count.");
            return (int)count;
        }

        /// <summary>Whether an <c>edts</c> box has no edit list, or one entry that starts at media time 0.</summary>
        private static bool HasPlainEditList(byte[] edts)
        {
            byte[]? elst = ForEachBox(edts).FirstOrDefault(static child => child.Type == StringTable.Text4208()).Box;
            if (elst is null)
                return true;
            // The body skips the 8-byte header and the version/flags word. A list is plain only
            // with exactly one entry.
            Span<byte> body = elst.AsSpan(12);
            byte version = elst[8];
            if (BinaryPrimitives.ReadUInt32BigEndian(body) != 1)
                return false;
            // media_time follows the 4-byte count and the segment duration, which takes 8 bytes in
            // version 1 and 4 bytes in version 0, so it starts at body byte 12 or 8.
            return (version == 1 ? (long)BinaryPrimitives.ReadUInt64BigEndian(body[12..])
                                 : BinaryPrimitives.ReadInt32BigEndian(body[8..])) == 0;
        }

        /// <summary>
        /// With a constant size, every index returns that size without looking at Sizes.
        /// </summary>
        public uint GetSampleSize(long index) => ConstantSize == 0 ? Sizes[(int)index] : ConstantSize;

        /// <summary>Decode time of sample <paramref name="sample"/> (0-based), in the media timescale.</summary>
        public long GetSampleTime(long sample)
        {
            // Adds up whole runs until the sample is reached. Example: runs (3, 100) and (2, 200)
            // give sample 4 the time 3·100 + 1·200 = 500.
            long time = 0;
            long remaining = sample;
            foreach ((uint count, uint delta) in SttsEntries)
            {
                long take = Math.Min(count, remaining);
                time += take * delta;
                remaining -= take;
                if (remaining <= 0) break;
            }
            return time;
        }

        /// <summary>Each chunk's file offset and its number of samples.</summary>
        public IEnumerable<(long Offset, uint Samples)> EnumerateChunks()
        {
            for (int i = 0; i < ChunkOffsets.Count; i++)
            {
                uint chunkNumber = (uint)(i + 1);
                // Each chunk uses the last stsc entry whose first chunk is at or before it.
                // Example: entries (1, 10) and (4, 6) give chunks 1–3 ten samples each and chunk 4
                // onward six. Parse has already checked that the first entry starts at chunk 1, so
                // a match always exists.
                uint samples = StscEntries.Last(entry => entry.Item1 <= chunkNumber).Item2;
                yield return (ChunkOffsets[i], samples);
            }
        }
    }
}
