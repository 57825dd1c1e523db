/*
 * Finds the stream's top-level moov box, copies its payload into memory (at most 64 MiB), and then
 * walks nested boxes inside that byte array rather than the stream. IsVideoMp4 lets the first
 * track whose handler code is "vide" decide the result from its sample table, while EnumerateBoxes
 * is the single parser behind FindBox and FindBoxes, which hand back copies of child payloads. The
 * stream must support Length and Position, because the top-level walk seeks to each box header.
 */
using System.Buffers.Binary;
using App.Strings;

namespace App.Styling;

/// <summary>
/// Inspects MP4/MOV containers by parsing their ISO-BMFF box structure.
/// </summary>
public static class Mp4Probe
{
    /// <summary>
    /// A moov payload larger than this makes ReadTopLevelBox return null, so IsVideoMp4 answers
    /// false instead of allocating.
    /// </summary>
    private const long MaxMoovBytesToRead = 64L * 1024 * 1024;

    /// <summary>
    /// Looks for a video track in the moov box and checks its sample table.
    /// The moov box is usually small, so reading it directly is cheap even for multi-GB files.
    /// </summary>
    public static bool IsVideoMp4(Stream stream)
    {
        // Null covers no moov, a truncated stream, a malformed size or a moov over the cap.
        byte[]? moov = ReadTopLevelBox(stream);
        if (moov is null)
        {
            return false;
        }

        foreach (byte[] track in FindBoxes(moov, StringTable.Og()))
        {
            byte[]? mdia = FindBox(track, StringTable.OH());
            if (mdia is null)
            {
                continue;
            }

            byte[]? handlerBox = FindBox(mdia, StringTable.vh());
            if (handlerBox is not { Length: >= 12 })
            {
                continue;
            }

            // Bytes 8 to 11 of this payload are read as a four-character ASCII code; shorter
            // payloads were skipped above.
            string handler = System.Text.Encoding.ASCII.GetString(handlerBox.AsSpan(8, 4));
            if (handler != "vide")
            {
                continue;
            }

            byte[]? minf = FindBox(mdia, StringTable.Oh());
            byte[]? stbl = minf is null ? null : FindBox(minf, StringTable.OI());
            if (stbl is null)
            {
                // The first video track decides alone; a missing sample table yields false without
                // checking later tracks.
                return false;
            }

            bool matches;
            // When this child box exists the result is true; only without it do the entry values
            // decide.
            if (FindBox(stbl, StringTable.vI()) is null)
            {
                byte[]? entryBox = FindBox(stbl, StringTable.vi());
                // Eight bytes guarantee that the count at offset 4 can be read.
                matches = entryBox is { Length: >= 8 } && HasNegativeEntryValue(entryBox);
            }
            else
            {
                matches = true;
            }
            return matches;
        }

        return false;
    }

    /// <summary>
    /// Reads the entry count and walks the 8-byte entries that follow it,
    /// returning true when the second 32-bit field of any entry is negative.
    /// </summary>
    private static bool HasNegativeEntryValue(ReadOnlySpan<byte> payload)
    {
        // The count comes from bytes 4 to 7, and the entries begin at byte 8; e.g. a 24-byte
        // payload claiming 5 entries has 16 entry bytes, so the loop reads only 2.
        uint entryCount = BinaryPrimitives.ReadUInt32BigEndian(payload.Slice(4));
        ReadOnlySpan<byte> entries = payload.Slice(8);

        for (long i = 0; i < entryCount && (i * 8L) + 8L <= entries.Length; i++)
        {
            // The second field sits 4 bytes into each 8-byte entry.
            int value = BinaryPrimitives.ReadInt32BigEndian(entries.Slice((int)(i * 8L) + 4));
            if (value < 0)
            {
                return true;
            }
        }

        return false;
    }

    private static byte[]? ReadTopLevelBox(Stream stream)
    {
        // Sixteen bytes leave room for the 64-bit extended size after the basic header.
        Span<byte> header = stackalloc byte[16];
        long position = 0;
        long length = stream.Length;

        while (position + 8 <= length)
        {
            // Seeking to each header skips payloads without reading them.
            stream.Position = position;
            if (stream.ReadAtLeast(header[..8], 8, throwOnEndOfStream: false) < 8)
            {
                return null;
            }

            // A size of 1 means a 64-bit size follows, and 0 means the box runs to the end of the
            // stream.
            long boxSize = BinaryPrimitives.ReadUInt32BigEndian(header);
            int headerSize = 8;
            if (boxSize == 1)
            {
                if (stream.ReadAtLeast(header[8..], 8, throwOnEndOfStream: false) < 8)
                {
                    return null;
                }
                boxSize = (long)BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
                headerSize = 16;
            }
            else if (boxSize == 0)
            {
                boxSize = length - position;
            }

            // A size smaller than its header would stop position from advancing; a 64-bit size
            // above long.MaxValue turns negative when cast and is also caught here.
            if (boxSize < headerSize)
            {
                return null;
            }

            if (header.Slice(4, 4).SequenceEqual("moov"u8))
            {
                long payloadLength = boxSize - headerSize;
                if (payloadLength > MaxMoovBytesToRead || position + boxSize > length)
                {
                    return null;
                }

                byte[] payload = new byte[payloadLength];
                stream.Position = position + headerSize;
                // A short read gives null, not a partial payload.
                return stream.ReadAtLeast(payload, payload.Length, throwOnEndOfStream: false) == payload.Length ? payload : null;
            }

            position += boxSize;
        }

        return null;
    }

    /// <summary>
    /// Copies the first matching child's payload, header excluded.
    /// </summary>
    private static byte[]? FindBox(byte[] parent, string type)
    {
        foreach ((string boxType, int offset, int length) in EnumerateBoxes(parent))
        {
            if (boxType == type)
            {
                ReadOnlySpan<byte> span = parent.AsSpan(offset, length);
                return span.ToArray();
            }
        }

        return null;
    }

    /// <summary>
    /// Lazily yields copies of each matching direct child in order.
    /// </summary>
    private static IEnumerable<byte[]> FindBoxes(byte[] box, string type)
    {
        foreach ((string boxType, int offset, int length) in EnumerateBoxes(box))
        {
            if (boxType == type)
            {
                yield return box.AsSpan(offset, length).ToArray();
            }
        }
    }

    /// <summary>
    /// Lists type, payload offset and payload length for direct children only, without descending.
    /// </summary>
    private static List<(string Type, int Offset, int Length)> EnumerateBoxes(ReadOnlySpan<byte> box)
    {
        List<(string Type, int Offset, int Length)> result = [];
        int position = 0;

        while (position + 8 <= box.Length)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(box.Slice(position));
            int headerSize = 8;
            // Without 16 bytes the size stays 1 and fails the check below.
            if (size == 1 && position + 16 <= box.Length)
            {
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(box.Slice(position + 8));
                headerSize = 16;
            }
            else if (size == 0)
            {
                size = box.Length - position;
            }

            // The first malformed or overrunning box ends the walk, keeping earlier entries.
            if (size < headerSize || position + size > box.Length)
            {
                break;
            }

            string type = System.Text.Encoding.ASCII.GetString(box.Slice(position + 4, 4));
            result.Add((type, position + headerSize, (int)size - headerSize));
            position += (int)size;
        }

        return result;
    }
}
