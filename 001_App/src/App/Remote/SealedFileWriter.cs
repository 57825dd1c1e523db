/*
 * Writes a sealed file from a stream of plaintext, buffering up to one chunk and sealing it with
 * AES-GCM once the chunk is full, so the last chunk may be short. Create starts a new file with a
 * fresh salt. Reopen continues after the bytes ReadPlaintextLength reports, keeping the stored
 * header and cutting off any partial chunk. Finish throws unless exactly Length bytes have been
 * sealed, and Dispose zeroes the key and the plaintext buffer.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using App.Meetings;
using App.Strings;

namespace App.Remote;

public sealed class SealedFileWriter : IDisposable {
    /// <summary>
    /// The 16-byte tag is the chunk overhead minus the nonce.
    /// </summary>
    const int TagSize = SealedFile.ChunkOverhead - SealedFile.NonceSize;

    readonly FileStream file;
    readonly AesGcm cipher;
    readonly byte[] contentKey;
    readonly byte[] associatedData;
    /// <summary>
    /// plaintext holds the current chunk's pending bytes; frame is reused for each chunk's nonce,
    /// ciphertext and tag.
    /// </summary>
    readonly byte[] plaintext = new byte[SealedFile.BlockSize];
    readonly byte[] frame = new byte[SealedFile.BlockSize + SealedFile.ChunkOverhead];
    int plaintextLength;
    long nextChunk;
    /// <summary>
    /// writtenLength counts plaintext already sealed to disk, while plaintextLength counts bytes
    /// still buffered.
    /// </summary>
    long writtenLength;
    bool disposed;

    SealedFileWriter(FileStream file, byte[] fileKey, byte[] header, string path, long length, long writtenLength, long nextChunk) {
        this.file = file;
        contentKey = fileKey;
        cipher = new(fileKey, TagSize);
        associatedData = SealedFile.BuildAssociatedData(header, path);
        Length = length;
        this.writtenLength = writtenLength;
        this.nextChunk = nextChunk;
    }

    public long Length { get; }

    public long Written => writtenLength + plaintextLength;

    /// <summary>
    /// For length 0 this requires the empty chunk that Create writes.
    /// </summary>
    public bool IsComplete => writtenLength == Length && nextChunk == SealedFile.CountBlocks(Length);

    /// <summary>
    /// FileMode.Create replaces any existing file, and the header reaches disk before any chunk. On
    /// failure the stream is disposed and the exception is rethrown.
    /// </summary>
    internal static SealedFileWriter Create(string path, byte[] passwordKey, string relativePath, long length) {
        ArgumentOutOfRangeException.ThrowIfNegative(length, StringTable.StringEntry1009());
        var header = SealedFile.BuildHeader(length, RandomNumberGenerator.GetBytes(SealedFile.SaltSize));
        var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
        try {
            file.Write(header);
            var result = new SealedFileWriter(file, SealedFile.DeriveKey(passwordKey, header), header, relativePath, length, 0, 0);
            if (length == 0) {
                result.WriteChunk(0);
            }

            return result;
        } catch {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// validatedLength must match what ReadPlaintextLength reports now; otherwise this throws
    /// rather than resume from a file that has changed.
    /// </summary>
    internal static SealedFileWriter Reopen(string path, byte[] passwordKey, string relativePath, long expectedLength, long validatedLength) {
        if (SealedFile.ReadPlaintextLength(path, expectedLength) != validatedLength) {
            throw new IOException(Translator.Translate(StringTable.StringEntry1010()));
        }

        // With no verified bytes to keep, the file starts over with a fresh header.
        if (validatedLength == 0) {
            return Create(path, passwordKey, relativePath, expectedLength);
        }

        var file = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read, 64 * 1024);
        try {
            var header = new byte[SealedFile.HeaderSize];
            file.ReadExactly(header);
            // final is the number of chunks already complete; for a partly written file,
            // validatedLength is a multiple of BlockSize, so division gives it. Example: 1,048,576
            // of 2,500,000 gives 1 chunk and an end of 64 + 1,048,576 + 28 = 1,048,668, and
            // SetLength cuts off anything past that.
            var final = validatedLength == expectedLength
                ? SealedFile.CountBlocks(expectedLength)
                : validatedLength / SealedFile.BlockSize;
            var endOfRecord = SealedFile.HeaderSize + validatedLength + final * SealedFile.ChunkOverhead;
            file.SetLength(endOfRecord);
            file.Seek(endOfRecord, SeekOrigin.Begin);
            return new SealedFileWriter(file, SealedFile.DeriveKey(passwordKey, header), header, relativePath, expectedLength, validatedLength, final);
        } catch {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Fills the buffer up to the current chunk's size from GetPartialBlockLength and seals it when
    /// full, so one call can seal several chunks. Writing past Length throws, but bytes copied
    /// before that point are kept.
    /// </summary>
    public void Write(ReadOnlySpan<byte> bytes) {
        ObjectDisposedException.ThrowIf(disposed, this);
        while (bytes.Length > 0) {
            if (Written >= Length) {
                throw new IOException(Translator.Translate(StringTable.StringEntry1011()));
            }

            var capacity = SealedFile.GetPartialBlockLength(Length, nextChunk);
            var count = Math.Min(capacity - plaintextLength, bytes.Length);
            bytes[..count].CopyTo(this.plaintext.AsSpan(plaintextLength));
            plaintextLength += count;
            bytes = bytes[count..];
            if (plaintextLength == capacity) {
                WriteChunk(capacity);
            }
        }
    }

    /// <summary>
    /// Each chunk gets a fresh random nonce, and its index goes into the associated data before
    /// encryption. The frame is laid out as nonce, ciphertext, tag and written as one piece of
    /// capacity + 28 bytes.
    /// </summary>
    void WriteChunk(int capacity) {
        Span<byte> nonce = frame.AsSpan(0, SealedFile.NonceSize);
        RandomNumberGenerator.Fill(nonce);
        var tag = frame.AsSpan(SealedFile.NonceSize + capacity, TagSize);
        BinaryPrimitives.WriteInt64BigEndian(associatedData.AsSpan(SealedFile.HeaderSize, sizeof(long)), nextChunk);
        cipher.Encrypt(nonce, this.plaintext.AsSpan(0, capacity), frame.AsSpan(SealedFile.NonceSize, capacity), tag, associatedData);
        this.file.Write(frame, 0, capacity + SealedFile.ChunkOverhead);
        writtenLength += capacity;
        nextChunk++;
        plaintextLength = 0;
    }

    /// <summary>
    /// Throws unless every byte and every chunk has been written; flushToDisk asks the operating
    /// system to persist the data.
    /// </summary>
    public void Finish() {
        if (!IsComplete) {
            throw new IOException(Translator.Translate(StringTable.StringEntry1012()));
        }

        file.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Flushes even an incomplete file, which leaves its sealed chunks for Reopen. A second call
    /// returns at once. IOExceptions from flushing or closing are swallowed, and the key and
    /// plaintext buffer are zeroed regardless.
    /// </summary>
    public void Dispose() {
        if (disposed) {
            return;
        }

        disposed = true;
        try {
            file.Flush(flushToDisk: true);
        } catch (IOException) {
            // Cleanup is best-effort.
        }

        try {
            file.Dispose();
        } catch (IOException) {
            // Cleanup is best-effort.
        } finally {
            cipher.Dispose();
            CryptographicOperations.ZeroMemory(contentKey);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }
}
