/*
 * Builds a loudness envelope (one RMS level per short window) from a 16-bit PCM WAV stream and
 * uses it to pick a cut time inside a quiet stretch near two given times. ReadWave checks the
 * RIFF/WAVE header and walks the chunks. It records the format fields from the "fmt " chunk, skips
 * unknown chunks, and hands the "data" chunk to ReadLevels. ReadLevels squares and averages
 * samples over windows of WindowFraction of a second. FindTrimPoint smooths those levels, finds
 * runs below a relative threshold, keeps the longest, and clamps its fallback time into that run.
 * ShiftBy moves the envelope in time by whole frames.
 */
namespace App.Layout;

using System.IO;
using App.Strings;
public sealed class Envelope
{
    /// <summary>
    /// WindowFraction sets the window length in seconds. SearchMargin widens the FindTrimPoint
    /// range on each side. MinPulseSeconds is the shortest quiet run FindTrimPoint accepts.
    /// </summary>
    public const double
    WindowFraction = 0.01,
    SearchMargin = 0.05,
    MinPulseSeconds = 0.1;
    /// <summary>
    /// ThresholdFraction places the quiet threshold that far up from the minimum toward the maximum
    /// level. EdgeMargin keeps the returned time that far inside the chosen run.
    /// </summary>
    private const double
    ThresholdFraction = 0.06,
    EdgeMargin = 0.02;
    /// <summary>
    /// One RMS value per window, in time order. Index i covers i × frameSeconds onward.
    /// </summary>
    private readonly float[]
    levels;
    /// <summary>
    /// frameSeconds is the length of one window. soundSeconds is the audio's real length, which can
    /// be shorter than the frame count implies when the last window is partial.
    /// </summary>
    private readonly double
    frameSeconds,
    soundSeconds;
    /// <summary>
    /// Throws when levels is null or frameSeconds is not positive. Without soundSeconds the length
    /// is taken as frame count × frame length, e.g. 100 levels at 0.01 s gives 1.0 s.
    /// </summary>
    public Envelope(
    float[] levels,
    double frameSeconds,
    double? soundSeconds =
    null)
    {
        ArgumentNullException.ThrowIfNull(
        levels,
        StringTable.yR());
        ArgumentOutOfRangeException.
        ThrowIfNegativeOrZero(
        frameSeconds,
        StringTable.yr());
        this.levels = levels;
        this.frameSeconds = frameSeconds;
        this.soundSeconds =
        soundSeconds ??
        levels.Length * frameSeconds;
    }

    public double FrameSeconds =>
    frameSeconds;
    public IReadOnlyList<float> Levels =>
    levels;
    /// <summary>
    /// Counts whole frames, so it can exceed SoundSeconds when ReadLevels closed a partial last
    /// window.
    /// </summary>
    public double DurationSeconds =>
    levels.Length *
    FrameSeconds;
    public Envelope ShiftBy(double seconds)
    {
        // The shift is rounded to whole frames. With 0.01 s frames, 0.034 s becomes 3 frames,
        // while 0.004 s rounds to 0 and returns this same instance with SoundSeconds unchanged.
        int shift =
        (int)Math.Round(
        seconds /
        FrameSeconds);
        if (shift == 0)
        {
            return this;
        }

        // A positive shift prepends that many zero-level frames. A negative one drops that many
        // leading frames, at most all of them.
        float[] shifted =
        shift > 0
        ? new float[shift]
        .Concat(levels)
        .ToArray()
        : levels.Skip(
        Math.Min(
        levels.Length,
    -shift)).
        ToArray();
        // If every frame was dropped, a single zero frame keeps the envelope non-empty.
        // SoundSeconds moves by the unrounded seconds but never below one frame.
        return new(
        shifted.Length == 0
        ? new float[1]
        : shifted,
        FrameSeconds,
        Math.Max(
        FrameSeconds,
        SoundSeconds +
        seconds));
    }

    public double SoundSeconds =>
    soundSeconds;
    /// <summary>
    /// Returns null instead of throwing when the stream is not a RIFF/WAVE file it can read, when
    /// the format is unsupported, or when no data chunk is reached.
    /// </summary>
    public static Envelope? ReadWave(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(
        stream, StringTable.yS());
        // Bytes 0–3 must read "RIFF" and 8–11 "WAVE". The overall size in bytes 4–7 is not used.
        Span<byte> header = stackalloc byte[12];
        if (!TryRead(
        stream,
        header) ||
        !header[..4].SequenceEqual(
        "RIFF"u8) ||
        !header.Slice(
        8,
        4).SequenceEqual(
        "WAVE"u8))
        {
            return null;
        }

        // These stay zero until a "fmt " chunk is read, so a "data" chunk that comes first fails
        // the check below and yields null.
        int
        channels = 0,
        sampleRate = 0,
        bitsPerSample = 0,
        format = 0;
        Span<byte> chunkHeader = stackalloc byte[8];
        while (TryRead(
        stream,
        chunkHeader))
        {
            Span<byte> chunkId =
            chunkHeader[..4];
            uint chunkSize =
            System.Buffers.Binary.
            BinaryPrimitives.
            ReadUInt32LittleEndian(
            chunkHeader[4..]);
            if (chunkId.SequenceEqual(
            "fmt "u8))
            {
                // A fmt body under 16 bytes cannot hold the fields read below. Any bytes past 16
                // are skipped so the stream stays on the next chunk header.
                if (chunkSize < 16)
                {
                    return null;
                }

                byte[] fmt =
                new byte[16];
                if (!TryRead(
                stream,
                fmt) ||
                !Skip(
                stream,
                chunkSize - 16L))
                {
                    return null;
                }

                // Offsets in the fmt body are: 0 format tag, 2 channel count, 4 sample rate, 14
                // bits per sample. Bytes 8–13 are not read.
                format =
                System.Buffers.
                Binary.
                BinaryPrimitives.
                ReadUInt16LittleEndian(
                fmt.AsSpan());
                channels =
                System.Buffers.Binary.
                BinaryPrimitives.
                ReadUInt16LittleEndian(
                fmt.AsSpan(2));
                sampleRate =
                System.Buffers.
                Binary.
                BinaryPrimitives.
                ReadInt32LittleEndian(
                fmt.AsSpan(4));
                bitsPerSample =
                System.Buffers.
                Binary.
                BinaryPrimitives.
                ReadUInt16LittleEndian(
                fmt.AsSpan(14));
                // RIFF chunks of odd size carry one pad byte. Whether that skip succeeded is not
                // checked here.
                SkipPadding(
                stream,
                chunkSize);
                continue;
            }

            if (!chunkId.SequenceEqual(
            "data"u8))
            {
                // Unknown chunks are skipped together with their pad byte. If the skip runs past
                // the end of the stream, the method gives up with null.
                if (!Skip(
                stream,
                chunkSize +
                (chunkSize & 1)))
                {
                    return null;
                }

                continue;
            }

            // Accepts format tag 1 or 65534 with 16-bit samples, a positive channel count and a
            // positive rate. Anything else yields null.
            if ((format != 1 && format != 65534) ||
            bitsPerSample != 16 ||
            channels <= 0 ||
            sampleRate <= 0)
            {
                return null;
            }

            // A size of 0 or uint.MaxValue is treated as unknown, and ReadLevels then reads until
            // the stream ends.
            long? dataLength =
            chunkSize == 0 ||
            chunkSize == uint.MaxValue
            ? null
            : chunkSize;
            return ReadLevels(
            stream,
            channels,
            sampleRate,
            dataLength);
        }

        // The stream ended before any data chunk.
        return null;
    }

    /// <summary>
    /// Returns fallback unchanged when the range is under three frames, nearly flat, or has no
    /// quiet run long enough. Otherwise it returns fallback moved into the best quiet run.
    /// </summary>
    public double FindTrimPoint(
    double first,
    double second,
    double fallback)
    {
        // first and second may come in either order. With 0.01 s frames, 1.00 and 1.20 widen to
        // 0.95–1.25, which is roughly frames 95 through 124.
        double from =
        Math.Min(
        first,
        second) -
        SearchMargin,
        to =
        Math.Max(
        first,
        second) +
        SearchMargin;
        int firstFrame =
        Math.Max(
        0,
        (int)Math.Floor(
        from /
        FrameSeconds)),
        lastFrame =
        Math.Min(
        levels.Length - 1,
        (int)Math.Ceiling(
        to /
        FrameSeconds) - 1);
        if (lastFrame -
        firstFrame < 2)
        {
            return fallback;
        }

        // pad is MinPulseSeconds in frames (about 10 at 0.01 s). Scanning that far past the range
        // lets a quiet run that crosses the range edge be measured at its full length.
        int pad =
        (int)Math.Ceiling(
        MinPulseSeconds /
        FrameSeconds),
        scanStart =
        Math.Max(
        0,
        firstFrame - pad),
        scanEnd =
        Math.Min(
        levels.Length - 1,
        lastFrame + pad);
        // smoothed[0] corresponds to frame scanStart.
        double[] smoothed =
        new double[
        scanEnd - scanStart + 1];
        double
        min =
        double.MaxValue,
        max =
        double.MinValue;
        for (
        int
        frame = scanStart;
        frame <= scanEnd;
        frame++)
        {
            double sum = 0;
            int count = 0;
            // Three-frame moving average. At the first or last frame of the whole envelope only
            // two frames are averaged.
            for (
            int
            neighbour =
            Math.Max(
            0,
            frame - 1);
            neighbour <=
            Math.Min(
            levels.Length - 1,
            frame + 1);
            neighbour++)
            {
                sum +=
                levels[neighbour];
                count++;
            }

            double average = sum / count;
            smoothed[frame - scanStart] =
            average;
            // Only frames inside the search range set min and max, so the threshold ignores the
            // padding.
            if (
            frame >= firstFrame &&
            frame <= lastFrame)
            {
                min =
                Math.Min(
                min,
                average);
                max =
                Math.Max(
                max,
                average);
            }
        }

        // A nearly flat stretch has no distinct quiet spot.
        if (
        max -
        min <
        0.0001)
        {
            return fallback;
        }

        // For example, min 0.01 and max 0.51 give a threshold of 0.01 + 0.5 × 0.06 = 0.04.
        double threshold =
        min +
        (max - min) *
        ThresholdFraction;
        int
        bestStart =
        -1,
        bestEnd =
        -1,
        runStart =
        -1;
        double
        bestDistance =
        double.MaxValue;
        // The loop runs one step past the end. That position counts as not quiet, which closes any
        // run still open.
        for (
        int
        position = 0;
        position <=
        smoothed.Length;
        position++)
        {
            bool quiet =
            position <
            smoothed.Length &&
            smoothed[position] <=
            threshold;
            if (quiet &&
            runStart <
            0)
            {
                runStart = position;
            }
            else
            if (!quiet &&
            runStart >=
            0)
            {
                int runEnd =
                position - 1;
                double runSeconds =
                (runEnd - runStart +
                1) *
                FrameSeconds;
                // Runs lying wholly outside the search range are dropped, as are runs shorter than
                // MinPulseSeconds by more than half a frame.
                if (scanStart + runEnd <
                firstFrame ||
                scanStart + runStart >
                lastFrame ||
                runSeconds <
                MinPulseSeconds -
                FrameSeconds /
                2)
                {
                    runStart = -1;
                    continue;
                }

                // bestSeconds is −1 until a run is kept, so the first qualifying run always wins.
                // distance is how far fallback lies outside the run, or 0 if it lies inside.
                double bestSeconds =
                bestStart < 0
                ? -1
                : (bestEnd -
                bestStart +
                1) *
                FrameSeconds,
                distance =
                DistanceOutside(
                fallback,
                (scanStart +
                runStart) *
                FrameSeconds,
                (scanStart +
                runEnd +
                1) *
                FrameSeconds);
                // A run replaces the best one when it is longer by more than half a frame. It also
                // replaces it when the lengths are within half a frame of each other and the run
                // is closer to fallback.
                if (runSeconds >
                bestSeconds +
                FrameSeconds /
                2 ||
                Math.Abs(
                runSeconds -
                bestSeconds) <=
                FrameSeconds /
                2 &&
                distance <
                bestDistance)
                {
                    bestStart =
                    runStart;
                    bestEnd =
                    runEnd;
                    bestDistance = distance;
                }

                runStart = -1;
            }
        }

        if (bestStart <
        0)
        {
            return fallback;
        }

        // The margin is capped at half the run length, so begin + margin never exceeds finish −
        // margin and Clamp's bounds stay ordered. For a run of 1.00–1.20 s, a fallback of 0.90
        // becomes 1.02, and 1.10 stays 1.10.
        double begin =
        (scanStart + bestStart) *
        FrameSeconds,
        finish =
        (scanStart + bestEnd +
        1) *
        FrameSeconds,
        margin =
        Math.Min(
        EdgeMargin,
        (finish - begin) / 2);
        return Math.Clamp(
        fallback,
        begin + margin,
        finish - margin);
    }

    private static double
    DistanceOutside(
    double value,
    double low,
    double high) =>
    value < low
    ? low - value
    : value > high
    ? value - high
    : 0;
    private static Envelope ReadLevels(
    Stream stream,
    int channels,
    int sampleRate,
    long? dataLength)
    {
        // Window size is in sample frames per channel. At 48,000 Hz it is 480, and it is never
        // below 1.
        int window =
        Math.Max(
        1,
        (int)Math.Round(
        sampleRate * WindowFraction));
        // Capacity is estimated from the byte count. For example, 1,920,000 bytes of stereo at 480
        // frames per window gives 1,001 levels. With no known length it starts at 4,096.
        List<float>
        levels = new List<float>(
        (int)Math.Min(
        int.MaxValue,
        dataLength is long length
        ? length /
        2 /
        channels /
        window + 1
        : 4_096));
        byte[] buffer =
        new byte[65_536];
        int carry = 0,
        framesInWindow = 0,
        channel = 0;
        // remaining stops reading at the chunk end. With an unknown length it only ends when Read
        // returns nothing.
        long remaining = dataLength ?? long.MaxValue,
        totalFrames = 0;
        double sum = 0;
        while (remaining > 0)
        {
            // New bytes go after a possible carried byte at buffer[0].
            int read =
            stream.Read(
            buffer,
            carry,
            (int)Math.Min(
            buffer.Length -
            carry,
            remaining));
            if (read <= 0)
            {
                break;
            }

            remaining -= read;
            // Only whole 16-bit samples are decoded. An odd trailing byte is kept for the next
            // read.
            int available =
            carry + read,
            even =
            available & ~1;
            for (
            int
            offset = 0;
            offset < even;
            offset += 2)
            {
                // Scaled so full-scale samples fall in −1 to just under 1.
                double sample =
                System.Buffers.Binary.
                BinaryPrimitives.
                ReadInt16LittleEndian(
                buffer.AsSpan(offset)) /
                32_768d;
                // Squares from all interleaved channels go into one sum. channel tracks the
                // position inside a frame, and totalFrames counts complete frames.
                sum += sample *
                sample;
                if (++channel >= channels)
                {
                    channel =
                    0;
                    totalFrames++;
                    if (++framesInWindow ==
                    window)
                    {
                        // RMS over window × channels samples. For example, 480 frames of stereo
                        // divide by 960.
                        levels.Add(
                        (float)Math.Sqrt(
                        sum /
                        (window *
                        channels)));
                        sum =
                        0;
                        framesInWindow =
                        0;
                    }
                }
            }

            carry =
            available -
            even;
            // Moves the leftover odd byte to the front so the next read completes the sample.
            if (carry > 0)
            {
                buffer[0] =
                buffer[even];
            }
        }

        // A partial last window is averaged over its own sample count, so a short tail is not
        // diluted.
        if (framesInWindow > 0)
        {
            levels.Add(
            (float)Math.Sqrt(
            sum /
            (framesInWindow *
            channels)));
        }

        // frameSeconds is window / rate (480 / 48,000 = 0.01). soundSeconds comes from the exact
        // frame count rather than the number of windows.
        return new(
        levels.ToArray(),
        window /
        (double)sampleRate,
        totalFrames /
        (double)sampleRate);
    }
    /// <summary>
    /// Loops over partial reads until the span is full. Returns false if the stream ends first,
    /// with the bytes read so far already consumed.
    /// </summary>
    private static bool TryRead(
    Stream stream,
    Span<byte> buffer)
    {
        int total = 0;
        while (total <
        buffer.Length)
        {
            int read =
            stream.Read(
            buffer[total..]);
            if (read <= 0)
            {
                return false;
            }

            total +=
            read;
        }

        return true;
    }

    private static void SkipPadding(
    Stream stream,
    uint size)
    {
        if ((size & 1) != 0)
        {
            Skip(
            stream,
            1);
        }
    }
    /// <summary>
    /// On a seekable stream it refuses to move past the end and returns false without moving.
    /// Otherwise it reads and discards in pieces of at most 16,384 bytes, returning false if the
    /// stream ends early. A count of 0 always succeeds.
    /// </summary>
    private static bool Skip(
    Stream stream,
    long count)
    {
        if (stream.CanSeek)
        {
            if (stream.Position +
            count >
            stream.Length)
            {
                return false;
            }

            _ =
            stream.Seek(
            count,
            SeekOrigin.Current);
            return true;
        }

        byte[] scratch =
        new byte[
        Math.Min(
        count,
    16_384)];
        while (count >
        0)
        {
            int read =
            stream.Read(
            scratch,
            0,
            (int)Math.Min(
            scratch.Length,
            count));
            if (read <= 0)
            {
                return false;
            }

            count -=
            read;
        }

        return true;
    }
}
