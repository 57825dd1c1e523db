using System.Buffers.Binary;
using System.Text;

namespace App.Styling;

/// <summary>Plain strings of the lossless MP4 join: MP4 box names are a file format, not hidden text.</summary>
public static class EvteFenStrings
{
    /// <summary>The extension of the output while it is being written.</summary>
    public const string FastJoinExtension = ".joining";

    /// <summary>The type of the media data box that the chunks are copied into, written with a 64-bit size.</summary>
    public const string FastJoinFourCc = "mdat";

    public const string FastJoinChunkRead = "A clip ended before one of its chunks could be read in full.";
}

public static partial class Mp4Merger
{
    private sealed partial class Mp4FileReader
    {
        /// <summary>
        /// Reads the top-level boxes of <paramref name="path"/>: ftyp, and in moov the mvhd (with the movie
        /// timescale) and the one trak, whose sample tables <see cref="Parse"/> reads. The media data is
        /// skipped. <see cref="Problem"/> says why the file can't be joined, or is null.
        /// </summary>
        public static Mp4FileReader Analyze(string path)
        {
            byte[]? ftyp = null, moov = null;
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            {
                Span<byte> header = stackalloc byte[16];
                while (file.Length - file.Position >= 8)
                {
                    long start = file.Position;
                    file.ReadExactly(header[..8]);
                    long size = BinaryPrimitives.ReadUInt32BigEndian(header);
                    string type = Encoding.ASCII.GetString(header[4..8]);
                    if (size == 1)
                    {
                        file.ReadExactly(header[8..16]);
                        size = (long)BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
                    }
                    else if (size == 0)
                    {
                        size = file.Length - start;
                    }
                    if (size < 8 || start + size > file.Length)
                        return new Mp4FileReader { Problem = "The file's boxes are damaged." };
                    if (type is "ftyp" or "moov")
                    {
                        if (size > int.MaxValue)
                            return new Mp4FileReader { Problem = "The " + type + " box is too large." };
                        var box = new byte[size];
                        file.Position = start;
                        file.ReadExactly(box);
                        if (type == "ftyp") ftyp = box; else moov = box;
                    }
                    file.Position = start + size;
                }
            }

            if (ftyp is null || moov is null)
                return new Mp4FileReader { Problem = "The file is not an MP4 with a movie header." };
            byte[]? mvhd = ForEachBox(moov).FirstOrDefault(static child => child.Type == "mvhd").Box;
            byte[][] traks = [.. ForEachBox(moov).Where(static child => child.Type == "trak").Select(static child => child.Box)];
            if (mvhd is null || mvhd.Length < 32)
                return new Mp4FileReader { Problem = "The movie header is missing." };
            if (traks.Length != 1)
                return new Mp4FileReader { Problem = "The file must hold exactly one track." };

            var reader = new Mp4FileReader();
            reader.Ftyp = ftyp;
            reader.MvhdBox = mvhd;
            // The timescale follows the creation and modification times, which are 8 bytes each in
            // version 1 and 4 bytes each in version 0.
            reader.MovieTimescale = BinaryPrimitives.ReadUInt32BigEndian(mvhd.AsSpan(mvhd[8] == 1 ? 28 : 20));
            reader.Trak = traks[0];
            return reader.Parse(traks[0]) is { } problem ? new Mp4FileReader { Problem = problem } : reader;
        }
    }
}
