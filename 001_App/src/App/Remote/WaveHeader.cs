/*
 * Reads a small binary header and maps a few of its integer fields to a Rank, with Option0 for
 * anything unrecognised.
 */
using System.Buffers.Binary;
using App.ModelFit;

namespace App.Remote;

public static class WaveHeader
{
    private const uint Magic = 0x67676D6Cu;

    public static Rank ResolveFormat(int vocabularySize, int textState, int textLayers, int melCount)
    {
        // A vocabulary size of exactly 51864 selects the first Rank of each pair; Option9 and
        // Option10 also require a mel count of 128.
        bool englishOnly = vocabularySize == 51864;
        return (textState, textLayers) switch
        {
            (384, 4) => englishOnly ? Rank.Option1 : Rank.Option2,
            (512, 6) => englishOnly ? Rank.Option3 : Rank.Option4,
            (768, 12) => englishOnly ? Rank.Option5 : Rank.Option6,
            (1024, 24) => englishOnly ? Rank.Option7 : Rank.Option8,
            (1280, 32) when melCount == 128 => Rank.Option9,
            (1280, 4) when melCount == 128 => Rank.Option10,
            _ => Rank.Option0,
        };
    }

    public static Rank ReadFormat(Stream stream)
    {
        byte[] header = new byte[44];
        if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length ||
            BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
        {
            return Rank.Option0;
        }

        return ResolveFormat(ReadField(0), ReadField(6), ReadField(8), ReadField(9));

        // Fields are little-endian 32-bit integers after the 4-byte magic, so field 9 occupies
        // bytes 40 to 43, the last of the 44 read.
        int ReadField(int index) => BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4 + index * 4));
    }
}
