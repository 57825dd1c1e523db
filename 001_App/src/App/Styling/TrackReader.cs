/*
 * Reads the track type and codec delay of each track entry in the first Tracks element of an EBML
 * Segment, without changing the buffer. Only top-level elements before the first Cluster are
 * searched. A bad header, an unknown-size element, or a Tracks element reaching past the buffer
 * gives null rather than an empty list.
 */
namespace App.Styling;

public static class TrackReader
{
    private const uint SegmentId = 0x18538067;
    private const uint TracksId = 0x1654AE6B;
    private const uint TrackEntryId = 0xAE;
    private const uint TrackTypeId = 0x83;
    private const uint CodecDelayId = 0x56AA;
    private const uint ClusterId = 0x1F43B675;

    public static IReadOnlyList<(int trackType, long codecDelay)> ReadTrackDurations(ReadOnlySpan<byte> buffer)
    {
        var offset = 0;
        if (!EbmlCodec.TryReadElement(buffer, ref offset, out var ebml) || ebml.Id != 0x1A45DFA3 ||
            ebml.Size < 0)
        {
            return null;
        }

        // Clamped, so a header whose size overruns the buffer leaves offset at the end, and the
        // Segment read then fails.
        offset = (int)Math.Min(ebml.End, buffer.Length);

        if (!EbmlCodec.TryReadElement(buffer, ref offset, out var segment) || segment.Id != SegmentId)
        {
            return null;
        }

        // A Segment of unknown size is scanned to the buffer's end.
        var tailStart = segment.Size < 0 ? buffer.Length : Math.Min(buffer.Length, segment.End);

        while (offset < tailStart && EbmlCodec.TryReadElement(buffer, ref offset, out var element))
        {
            if (element.Id == ClusterId || element.Size < 0)
            {
                return null;
            }

            if (element.Id != TracksId)
            {
                // Clamping to the buffer length ends the loop when an element overruns.
                offset = (int)Math.Min(element.End, buffer.Length);
                continue;
            }

            if (element.End > buffer.Length)
            {
                return null;
            }

            return ReadTracks(buffer, element);
        }

        return null;
    }

    private static List<(int trackType, long codecDelay)> ReadTracks(ReadOnlySpan<byte> buffer,
        EbmlCodec.Element tracks)
    {
        var results = new List<(int trackType, long codecDelay)>();
        foreach (var entry in EbmlCodec.ReadChildren(buffer, tracks).Where(x => x.Id == TrackEntryId))
        {
            // Both stay 0 when the entry lacks that child, and a repeated child keeps the last
            // value.
            int trackType = 0;
            long codecDelay = 0;
            foreach (var subElement in EbmlCodec.ReadChildren(buffer, entry))
            {
                if (subElement.Id == TrackTypeId)
                {
                    var subOffset = (int)subElement.Data;
                    trackType = (int)ParseEbmlUInt(buffer.Slice(subOffset, (int)subElement.End - subOffset));
                }
                else if (subElement.Id == CodecDelayId)
                {
                    var subOffset = (int)subElement.Data;
                    codecDelay = (long)ParseEbmlUInt(buffer.Slice(subOffset, (int)subElement.End - subOffset));
                }
            }

            results.Add((trackType, codecDelay));
        }

        return results;
    }

    private static ulong ParseEbmlUInt(ReadOnlySpan<byte> data)
    {
        var value = 0UL;
        // Only the leading 8 bytes count, so longer payloads are truncated.
        foreach (var b in data.Slice(0, Math.Min(8, data.Length)))
        {
            value = (value << 8) | b;
        }

        return value;
    }
}
