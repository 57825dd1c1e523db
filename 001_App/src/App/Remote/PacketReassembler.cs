/*
 * Rebuilds frames from packets with a 12-byte header. Byte 0 holds flags: bit 0 marks a key frame
 * and bit 1 marks the last fragment. A big-endian frame id sits at offset 4 and a fragment index
 * at offset 8, and the payload follows. Fragments must arrive in order from 0; any break drops the
 * frame and sets Gap. Gap stays set until a complete key frame finishes or ClearGap is called.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace App.Remote;

public sealed class PacketReassembler
{
    private readonly MemoryStream frameBuffer = new();
    private uint frameId;
    private int nextFragment;
    private bool keyFrame;
    private bool assembling;
    private uint? lastFrameId;

    public bool Gap { get; private set; }

    public (byte[] Bytes, bool KeyFrame)? PushPacket(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 12) return null;
        byte flags = packet[0];
        uint id = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(4));
        ushort fragment = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(8));
        ReadOnlySpan<byte> payload = packet.Slice(12);
        if (fragment == 0)
        {
            // A new fragment 0 while a frame is still open means its end was lost. An id that is
            // not the previous one plus 1 means a frame was skipped.
            if (this.assembling || (lastFrameId.HasValue && id != lastFrameId.Value + 1)) this.Gap = true;
            this.frameBuffer.SetLength(0);
            this.frameId = id;
            this.nextFragment = 0;
            this.keyFrame = (flags & 1) != 0;
            this.assembling = true;
        }
        // After a break, every packet is rejected until the next fragment 0 restarts assembly.
        if (!this.assembling || id != this.frameId || fragment != this.nextFragment)
        {
            this.assembling = false;
            this.Gap = true;
            return null;
        }
        this.frameBuffer.Write(payload);
        this.nextFragment++;
        if ((flags & 2) == 0) return null;
        this.assembling = false;
        lastFrameId = id;
        // A completed delta frame is still returned, but it leaves Gap set.
        if (keyFrame) this.Gap = false;
        return (this.frameBuffer.ToArray(), this.keyFrame);
    }

    public void ClearGap()
    {
        this.Gap = false;
    }
}
