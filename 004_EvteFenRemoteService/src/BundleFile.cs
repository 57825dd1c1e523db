using System.IO.Compression;
using System.Text;

namespace EvteFen.RemoteService;

/// <summary>
/// Reads an entry out of a .NET single-file bundle: the host carries a marker (the manifest's offset and a
/// fixed 32-byte signature); the manifest lists each embedded file's offset, size, compressed size
/// (version 6 and later, deflate when not 0), type and relative path.
/// </summary>
internal static class BundleFile
{
    private static readonly byte[] Signature = Convert.FromHexString("8b1202b96a612038727b930214d7a03213f5b9e6efae3318ee3b2dce24b36aae");

    /// <summary>Copies <paramref name="entry"/> (a relative path with '/') to <paramref name="destination"/>; false when the stream is no bundle or lacks the entry.</summary>
    public static bool TryCopy(Stream stream, string entry, string destination)
    {
        long marker = FindSignature(stream);
        if (marker < 8)
        {
            return false;
        }

        using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);
        stream.Position = marker - 8;
        long header = reader.ReadInt64();
        if (header <= 0 || header >= stream.Length)
        {
            return false;
        }

        stream.Position = header;
        uint major = reader.ReadUInt32();
        reader.ReadUInt32();
        int count = reader.ReadInt32();
        reader.ReadString();
        if (major >= 2)
        {
            // deps.json and runtimeconfig.json offsets and sizes, then the flags.
            stream.Position += 5 * sizeof(long);
        }

        for (int i = 0; i < count; i++)
        {
            long offset = reader.ReadInt64();
            long size = reader.ReadInt64();
            long compressed = major >= 6 ? reader.ReadInt64() : 0;
            reader.ReadByte();
            string path = reader.ReadString();
            if (!string.Equals(path.Replace('\\', '/'), entry, StringComparison.Ordinal))
            {
                continue;
            }

            stream.Position = offset;
            using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None);
            if (compressed != 0)
            {
                using var deflate = new DeflateStream(new BoundedStream(stream, compressed), CompressionMode.Decompress);
                deflate.CopyTo(output);
            }
            else
            {
                new BoundedStream(stream, size).CopyTo(output);
            }
            return output.Length == size;
        }

        return false;
    }

    /// <summary>The position of the bundle signature, or -1.</summary>
    private static long FindSignature(Stream stream)
    {
        var buffer = new byte[1 << 20];
        long start = 0;
        while (start < stream.Length)
        {
            stream.Position = start;
            int read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            int found = buffer.AsSpan(0, read).IndexOf(Signature);
            if (found >= 0)
            {
                return start + found;
            }
            if (read < buffer.Length)
            {
                return -1;
            }
            // The next window overlaps this one, so a signature across the boundary is still found.
            start += read - Signature.Length + 1;
        }
        return -1;
    }

    /// <summary>A read of at most <paramref name="length"/> bytes from the current position of another stream.</summary>
    private sealed class BoundedStream(Stream inner, long length) : Stream
    {
        private long _left = length;

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = _left <= 0 ? 0 : inner.Read(buffer, offset, (int)Math.Min(count, _left));
            _left -= read;
            return read;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => length;
        public override long Position { get => length - _left; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
