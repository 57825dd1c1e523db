/*
 * Inserts a codec-delay element into qualifying track entries of an EBML file in place, without
 * moving any byte after Tracks. RewriteFile collects the Segment's top-level elements up to the
 * first Cluster and asks BuildCodecDelay which track entries need a delay. It takes the bytes from
 * a Void before Tracks and shifts everything between the two earlier. It then patches SeekHead
 * positions and CRC-32 elements. Every failure return comes before the first write, so false
 * leaves the buffer unchanged.
 */
using System.Buffers.Binary;
using System.Text;
using App.Strings;

namespace App.Styling;

public static class SegmentRewriter
{
    private const uint SegmentId = 0x18538067;
    private const uint SeekHeadId = 0x114D9B74; // 290298740
    private const uint SeekId = 0x4DBB;
    private const uint SeekPositionId = 0x53AC; // 21420
    private const uint VoidId = 0xEC;
    private const uint CrcId = 0xBF;
    private const byte CrcSizeByte = 0x84;
    private const uint TracksId = 0x1654AE6B;
    private const uint TrackEntryId = 0xAE;
    private const uint TrackTypeId = 0x83;
    private const uint CodecIdId = 0x86;
    private const uint CodecDelayId = 0x56AA;
    private const uint AudioId = 0xE1;
    private const uint SamplingFrequencyId = 0xB5;
    private const uint ClusterId = 0x1F43B675;

    public static bool RewriteFile(Span<byte> buffer)
    {
        var offset = 0;
        if (!EbmlCodec.TryReadElement(buffer, ref offset, out var element) || element.Id != 0x1A45DFA3 ||
            element.Size < 0 || element.End > buffer.Length)
        {
            return false;
        }

        offset = (int)element.End;

        if (!EbmlCodec.TryReadElement(buffer, ref offset, out var segment) || segment.Id != SegmentId)
        {
            return false;
        }

        // Offset now sits at the Segment's payload start, so the loop reads its children.
        // SeekPosition values are relative to this point.
        var segmentDataStart = segment.Data;
        var topLevel = new List<EbmlCodec.Element>();
        while (EbmlCodec.TryReadElement(buffer, ref offset, out element) && element.Id != ClusterId &&
               element.Size >= 0 && element.End <= buffer.Length)
        {
            topLevel.Add(element);
            offset = (int)element.End;
        }

        var tracksIndex = topLevel.FindIndex(x => x.Id == TracksId);
        if (tracksIndex < 0)
        {
            return false;
        }

        var tracks = topLevel[tracksIndex];
        var additions = new List<(EbmlCodec.Element entry, byte[] codecDelay)>();
        foreach (var entry in EbmlCodec.ReadChildren(buffer, tracks))
        {
            if (entry.Id != TrackEntryId)
            {
                continue;
            }

            var codecDelay = BuildCodecDelay(buffer, entry);
            if (codecDelay != null)
            {
                additions.Add((entry, codecDelay));
            }
        }

        var sizeDelta = additions.Sum(x => x.codecDelay.Length);
        // The Void is the nearest one at or before Tracks that can give up sizeDelta bytes. The
        // first SeekHead must precede it, and no Void or SeekHead may lie between it and Tracks.
        var voidIndex = topLevel.FindLastIndex(tracksIndex, x => x.Id == VoidId && x.Size >= sizeDelta);
        var seekHeadIndex = topLevel.FindIndex(x => x.Id == SeekHeadId);
        if (sizeDelta == 0 || voidIndex < 0 || seekHeadIndex > voidIndex ||
            topLevel.Skip(voidIndex + 1).Take(tracksIndex - voidIndex - 1)
                .Any(x => x.Id == VoidId || x.Id == SeekHeadId))
        {
            return false;
        }

        var voidElement = topLevel[voidIndex];
        // Untouched children are copied as they are. An entry getting a delay keeps its ID and
        // size width, grows by the addition's length, and has the new element appended after its
        // old payload.
        var newTracks = new List<byte>();
        foreach (var child in EbmlCodec.ReadChildren(buffer, tracks))
        {
            var addition = additions.FirstOrDefault(x => x.entry.Start == child.Start).codecDelay;
            if (addition == null)
            {
                var childStart = (int)child.Start;
                newTracks.AddRange(buffer.Slice(childStart, (int)child.End - childStart));
                continue;
            }

            if (!EbmlCodec.TryWriteHeader(buffer, child, child.Size + addition.Length, out var childHeader))
            {
                return false;
            }

            newTracks.AddRange(childHeader);
            var childData = (int)child.Data;
            newTracks.AddRange(buffer.Slice(childData, (int)child.End - childData));
            newTracks.AddRange(addition);
        }

        var tracksPayload = newTracks.ToArray();
        // A leading CRC-32 element covers the Tracks payload, so it is recomputed after the
        // payload grows.
        FixCrc(tracksPayload);

        if (!EbmlCodec.TryWriteHeader(buffer, tracks, tracks.Size + sizeDelta, out var tracksHeader) ||
            !EbmlCodec.TryWriteHeader(buffer, voidElement, voidElement.Size - sizeDelta, out var voidHeader))
        {
            return false;
        }

        // New layout from Void start to Tracks end: the Void shrunk by sizeDelta and zero-filled,
        // the bytes between moved sizeDelta earlier, then the grown Tracks. Headers keep their
        // widths, so the total length matches.
        var rewritten = new List<byte>((int)(tracks.End - voidElement.Start));
        rewritten.AddRange(voidHeader);
        rewritten.AddRange(new byte[voidElement.Size - sizeDelta]);
        var voidEnd = (int)voidElement.End;
        rewritten.AddRange(buffer.Slice(voidEnd, (int)tracks.Start - voidEnd));
        rewritten.AddRange(tracksHeader);
        rewritten.AddRange(tracksPayload);

        // A mismatch, e.g. from ReadChildren stopping early, aborts before anything is written.
        if (rewritten.Count != tracks.End - voidElement.Start)
        {
            return false;
        }

        if (seekHeadIndex >= 0)
        {
            var seekHead = topLevel[seekHeadIndex];
            foreach (var seek in EbmlCodec.ReadChildren(buffer, seekHead).Where(x => x.Id == SeekId))
            {
                foreach (var position in EbmlCodec.ReadChildren(buffer, seek)
                             .Where(x => x.Id == SeekPositionId && x.Size > 0 && x.Size <= 8))
                {
                    var subOffset = (int)position.Data;
                    var positionBytes = buffer.Slice(subOffset, (int)position.End - subOffset);
                    var seekPosition = segmentDataStart + (long)ParseEbmlUInt(positionBytes);
                    // Targets from the Void's end through Tracks' start moved sizeDelta earlier.
                    // E.g. a stored 4000 with sizeDelta 7 becomes 3993, written in place at the
                    // same width.
                    if (seekPosition >= voidElement.End && seekPosition <= tracks.Start)
                    {
                        SetValue(positionBytes, ParseEbmlUInt(positionBytes) - (ulong)sizeDelta);
                    }
                }
            }

            var seekHeadData = (int)seekHead.Data;
            // The SeekHead lies before the Void, outside the copied range, so its edits survive
            // the copy below.
            FixCrc(buffer.Slice(seekHeadData, (int)seekHead.End - seekHeadData));
        }

        rewritten.ToArray().CopyTo(buffer.Slice((int)voidElement.Start));
        return true;
    }

    /// <summary>
    /// Returns the bytes of a new codec-delay element for an entry with TrackType 2, a CodecID
    /// equal to StringTable.ub() after trailing NULs are trimmed, and a frequency strictly between
    /// 0 and 1e6. Null is returned for any entry that already has a codec delay.
    /// </summary>
    private static byte[] BuildCodecDelay(ReadOnlySpan<byte> buffer, EbmlCodec.Element entry)
    {
        var isAudio = false;
        var codecMatches = false;
        double samplingFrequency = 0;

        foreach (var child in EbmlCodec.ReadChildren(buffer, entry))
        {
            var subOffset = (int)child.Data;
            var payload = buffer.Slice(subOffset, (int)child.End - subOffset);
            switch (child.Id)
            {
                case TrackTypeId:
                    isAudio = ParseEbmlUInt(payload) == 2;
                    break;
                case CodecIdId:
                    codecMatches = Encoding.ASCII.GetString(payload).TrimEnd('\0') == StringTable.ub();
                    break;
                case CodecDelayId:
                    return null;
                case AudioId:
                    foreach (var frequency in EbmlCodec.ReadChildren(buffer, child)
                                 .Where(x => x.Id == SamplingFrequencyId))
                    {
                        var frequencyOffset = (int)frequency.Data;
                        var frequencyBytes = buffer.Slice(frequencyOffset, (int)frequency.End - frequencyOffset);
                        // Only 8-byte doubles and 4-byte floats are read; any other length gives
                        // 0, which then fails the check.
                        samplingFrequency = frequencyBytes.Length == 8
                            ? BitConverter.Int64BitsToDouble((long)ParseEbmlUInt(frequencyBytes))
                            : frequencyBytes.Length == 4
                                ? BitConverter.Int32BitsToSingle((int)ParseEbmlUInt(frequencyBytes))
                                : 0f;
                    }

                    break;
            }
        }

        // The negated comparisons also reject NaN.
        if (!isAudio || !codecMatches || !(samplingFrequency > 0) || !(samplingFrequency < 1e6))
        {
            return null;
        }

        var duration = (ulong)Math.Round(1.024e12 / samplingFrequency, MidpointRounding.AwayFromZero);
        var headerLength = 1;
        // Counts the payload bytes needed, at least 1. E.g. 48000 Hz gives round(21333333.33) =
        // 21333333 = 0x01458555, which needs 4 bytes, so the element is 56 AA 84 01 45 85 55.
        for (; headerLength < 8 && (duration >> (8 * headerLength)) != 0; headerLength++)
        {
        }

        var headerBytes = new byte[3 + headerLength];
        headerBytes[0] = 0x56;
        headerBytes[1] = 0xAA;
        headerBytes[2] = (byte)(0x80 | headerLength);
        SetValue(headerBytes.AsSpan(3), duration);
        return headerBytes;
    }

    /// <summary>
    /// Acts only on a leading CRC element with a 4-byte payload. The checksum covers all bytes
    /// after those 6 and is stored little-endian.
    /// </summary>
    private static void FixCrc(Span<byte> buffer)
    {
        if (buffer.Length >= 6 && buffer[0] == CrcId && buffer[1] == CrcSizeByte)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buffer.Slice(2, 4), EbmlCodec.Crc32(buffer.Slice(6)));
        }
    }

    private static ulong ParseEbmlUInt(ReadOnlySpan<byte> data)
    {
        var value = 0UL;
        foreach (var b in data)
        {
            value = (value << 8) | b;
        }

        return value;
    }

    /// <summary>
    /// Writes big-endian across the whole span; high bits that do not fit are dropped.
    /// </summary>
    private static void SetValue(Span<byte> buffer, ulong durationScale)
    {
        for (var i = buffer.Length - 1; i >= 0; i--)
        {
            buffer[i] = (byte)durationScale;
            durationScale >>= 8;
        }
    }
}
