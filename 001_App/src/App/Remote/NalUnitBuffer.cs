/*
 * Collects a byte stream and cuts it into units that each run from one delimiter up to the next. A
 * delimiter is a 3- or 4-byte start code followed by a byte whose low five bits are 9. Append only
 * adds bytes. TryReadUnit copies out one complete unit, shifts the remaining bytes to the front,
 * and reports whether the unit holds a type-5 NAL.
 */
using System;

namespace App.Remote;

public sealed class NalUnitBuffer
{
    private byte[] buffer = new byte[1024 * 1024];
    private int length;

    public void Append(ReadOnlySpan<byte> data)
    {
        // Growing to at least double keeps repeated appends from resizing every time.
        if (this.length + data.Length > this.buffer.Length) Array.Resize(ref this.buffer, Math.Max(this.buffer.Length * 2, this.length + data.Length));
        data.CopyTo(this.buffer.AsSpan(this.length));
        this.length += data.Length;
    }

    public bool TryReadUnit(out byte[] unit, out bool isKeyFrame)
    {
        unit = Array.Empty<byte>();
        isKeyFrame = false;
        int start = this.FindDelimiter(0);
        if (start < 0)
        {
            // When no delimiter turns up in more than 8 MiB of data, everything is discarded so
            // the buffer stays bounded.
            if (this.length > 8 * 1024 * 1024) this.length = 0;
            return false;
        }
        // The search starts past the first delimiter so the same one is not found again.
        int end = this.FindDelimiter(start + 4);
        if (end < 0)
        {
            // Bytes before the first delimiter are dropped so later calls do not scan them again.
            if (start > 0)
            {
                Buffer.BlockCopy(this.buffer, start, this.buffer, 0, this.length - start);
                this.length -= start;
            }
            return false;
        }
        unit = this.buffer.AsSpan(start, end - start).ToArray();
        isKeyFrame = HasIdrSlice(unit);
        Buffer.BlockCopy(this.buffer, end, this.buffer, 0, this.length - end);
        this.length -= end;
        return true;
    }

    private int FindDelimiter(int from)
    {
        // The condition i + 4 < length keeps every index read below in range. A delimiter in the
        // last bytes therefore waits for more data.
        for (int i = from; i + 4 < this.length; i++)
        {
            if (this.buffer[i] == 0 && this.buffer[i + 1] == 0)
            {
                // Stepping back over a preceding zero keeps a 4-byte start code whole. For 00 00
                // 00 01, the second test matches at the first zero.
                if (this.buffer[i + 2] == 1 && (this.buffer[i + 3] & 31) == 9) return i > 0 && this.buffer[i - 1] == 0 ? i - 1 : i;
                if (this.buffer[i + 2] == 0 && this.buffer[i + 3] == 1 && (this.buffer[i + 4] & 31) == 9) return i;
            }
        }
        return -1;
    }

    public static bool HasIdrSlice(ReadOnlySpan<byte> data)
    {
        // Only the 3-byte pattern is checked, which also matches the tail of a 4-byte start code.
        for (int i = 0; i + 3 < data.Length; i++)
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1 && (data[i + 3] & 31) == 5) return true;
        return false;
    }
}
