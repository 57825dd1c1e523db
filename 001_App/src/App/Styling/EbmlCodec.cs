/*
 * Decodes and re-encodes EBML element headers over byte spans, and computes a table-driven CRC-32.
 * TryReadElement turns one ID and variable-length size into an Element made of header start,
 * payload start and size. ReadChildren walks a parent's payload with it. TryWriteHeader re-encodes
 * a size but keeps the old ID bytes and size width, so the header length stays the same.
 */
using System.Numerics;

namespace App.Styling;

internal static class EbmlCodec
{
    /// <summary>
    /// Leaves offset at the payload start, not past the payload. Field length is the first byte's
    /// leading zeros, counted as a 32-bit value, minus 23: bytes 0x80-0xFF give 1 and 0x40-0x7F
    /// give 2. A zero byte or a field that runs past the data returns false.
    /// </summary>
    internal static bool TryReadElement(ReadOnlySpan<byte> data, ref int offset, out Element result)
    {
        result = default;
        var start = offset;
        if (offset >= data.Length || data[offset] == 0)
        {
            return false;
        }

        var idLength = BitOperations.LeadingZeroCount(data[offset]) - 23;
        if (idLength > 4 || offset + idLength > data.Length)
        {
            return false;
        }

        uint id = 0;
        for (var i = 0; i < idLength; i++)
        {
            id = (id << 8) | data[offset + i];
        }

        offset += idLength;

        if (offset >= data.Length || data[offset] == 0)
        {
            return false;
        }

        var sizeLength = BitOperations.LeadingZeroCount(data[offset]) - 23;

        if (offset + sizeLength > data.Length)
        {
            return false;
        }

        // E.g. size bytes 0x41 0x2C give length 2, a masked first byte of 0x01 and a size of 300.
        // When all value bits are set the size is unknown and is stored as -1.
        long size = data[offset] & (0xFF >> sizeLength);
        var unknown = size == (0xFF >> sizeLength);

        for (var i = 1; i < sizeLength; i++)
        {
            size = (size << 8) | data[offset + i];
            unknown &= data[offset + i] == 0xFF;
        }

        offset += sizeLength;

        result = new Element(id, start, offset, unknown ? -1 : size);

        return true;
    }

    /// <summary>
    /// Stops at an unreadable header, at a child of unknown size, or at a child reaching past the
    /// parent's end, so the list may stop short of the payload end.
    /// </summary>
    internal static List<Element> ReadChildren(ReadOnlySpan<byte> data, Element element)
    {
        var results = new List<Element>();
        var offset = (int)element.Data;

        while (offset < element.End && TryReadElement(data, ref offset, out var header))
        {
            if (header.Size < 0 || header.End > element.End)
            {
                break;
            }

            results.Add(header);
            offset = (int)header.End;
        }

        return results;
    }

    internal static bool TryWriteHeader(ReadOnlySpan<byte> buffer, Element element, long dataSize,
        out byte[] header)
    {
        var readerIndex = (int)element.Start;
        var headerSize = BitOperations.LeadingZeroCount(buffer[readerIndex]) - 23;
        var sizeLength = (int)(element.Data - element.Start) - headerSize;

        header = Array.Empty<byte>();
        // Width 2 allows sizes up to 16382, because all ones is reserved. 300 is written as 0x01
        // 0x2C, and the marker 0x40 ORed in below makes it 0x41 0x2C.
        if (dataSize < 0 || dataSize >= (1L << (7 * sizeLength)) - 1)
        {
            return false;
        }

        header = new byte[headerSize + sizeLength];
        buffer.Slice(readerIndex, headerSize).CopyTo(header);
        for (var i = header.Length - 1; i >= headerSize; i--)
        {
            header[i] = (byte)dataSize;
            dataSize >>= 8;
        }

        header[headerSize] |= (byte)(0x80 >> (sizeLength - 1));

        return true;
    }

    internal static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xFFFFFFFFu;

        foreach (byte b in data)
        {
            crc = Table[((int)crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return ~crc;
    }

    private static readonly uint[] Table = Enumerable.Range(0, 256)
        .Select(index =>
        {
            var value = (uint)index;
            for (int i = 0; i < 8; i++)
            {
                value = (value & 1) != 0 ? (0xEDB88320u ^ (value >> 1)) : (value >> 1);
            }
            return value;
        })
        .ToArray();

    /// <summary>
    /// Size is -1 for unknown size, so End means something only after Size is checked.
    /// </summary>
    internal readonly record struct Element(uint Id, long Start, long Data, long Size)
    {
        public long End => Data + Size;
    }
}
