/*
 * Defines the sealed file layout and the helpers that size, create, reopen, read and hash such
 * files. A file is a 64-byte header followed by chunks. Each chunk is a 12-byte random nonce, the
 * AES-GCM ciphertext of up to one block of plaintext, and a 16-byte tag. The header holds the
 * magic, a format byte, the block shift, the plaintext length and a random salt, and the file key
 * is derived from the password key and that salt. EncryptStream and DecryptToStream drive
 * SealedFileWriter and EncryptedFileStream through a one-block buffer and zero it afterwards.
 */
using System;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using App.Meetings;
using App.Strings;

namespace App.Remote;

public static class SealedFile {
    public const int BlockShift = 20;
    /// <summary>
    /// BlockSize equals 1 &lt;&lt; BlockShift; ChunkOverhead is the 12-byte nonce plus the 16-byte
    /// tag.
    /// </summary>
    public const int BlockSize = 1048576;
    /// <summary>
    /// Header layout: magic in bytes 0-7, format byte 1 at 8, BlockShift at 9, big-endian length at
    /// 16-23, salt at 24-55; all other bytes stay zero.
    /// </summary>
    public const int HeaderSize = 64;
    public const int NonceSize = 12;
    public const int LengthOffset = 16;
    public const int ChunkOverhead = 28;
    public const int SaltSize = 32;

    static ReadOnlySpan<byte> Magic => "CHSEALD1"u8;

    /// <summary>
    /// An empty file still has one chunk, holding only a nonce and a tag. Example: 2,500,000 bytes
    /// need 3 blocks.
    /// </summary>
    public static long CountBlocks(long length) => length == 0
        ? 1
        : (length + BlockSize - 1) / BlockSize;

    /// <summary>
    /// Returns the plaintext bytes carried by the chunk at the given index, clamped to
    /// 0..BlockSize. Example: for length 2,500,000, chunk 2 gives 402,848 and chunk 3 gives 0.
    /// </summary>
    internal static int GetPartialBlockLength(long length, long chunk) => (int)Math.Clamp(length - chunk * BlockSize, 0, BlockSize);

    /// <summary>
    /// Example: 2,500,000 bytes give 64 + 2,500,000 + 3 × 28 = 2,500,148.
    /// </summary>
    public static long GetFileSize(long length) => HeaderSize + length + CountBlocks(length) * ChunkOverhead;

    internal static long GetFileSizeForBlocks(long chunks) => HeaderSize + chunks * (BlockSize + ChunkOverhead);

    internal static byte[] BuildHeader(long length, ReadOnlySpan<byte> salt) {
        var result = new byte[HeaderSize];
        Magic.CopyTo(result);
        result[8] = 1;
        result[9] = BlockShift;
        BinaryPrimitives.WriteInt64BigEndian(result.AsSpan(LengthOffset, sizeof(long)), length);
        salt.CopyTo(result.AsSpan(LengthOffset + sizeof(long), SaltSize));
        return result;
    }

    /// <summary>
    /// Rejects short input, a wrong magic, format byte or block shift, and a negative stored
    /// length; length is 0 whenever false is returned.
    /// </summary>
    internal static bool TryReadHeader(ReadOnlySpan<byte> header, out long length) {
        length = 0;
        if (header.Length < HeaderSize || !header[..8].SequenceEqual(Magic) || header[8] != 1 || header[9] != BlockShift) {
            return false;
        }

        length = BinaryPrimitives.ReadInt64BigEndian(header.Slice(LengthOffset, sizeof(long)));
        return length >= 0;
    }

    /// <summary>
    /// The salt is read from the header, so a reopened file gets back the same key it had when it
    /// was created.
    /// </summary>
    internal static byte[] DeriveKey(byte[] key, ReadOnlySpan<byte> header) => SealingCrypto.ExpandKey(
        key,
        StringTable.StringEntry1007(),
        header.Slice(LengthOffset + sizeof(long), SaltSize).ToArray()
    );

    /// <summary>
    /// Leaves an 8-byte slot between the header and the UTF-8 path. SealedFileWriter writes each
    /// chunk's index into that slot before sealing, so a chunk's tag covers the header, its
    /// position and the relative path.
    /// </summary>
    internal static byte[] BuildAssociatedData(byte[] header, string path) {
        var path8 = System.Text.Encoding.UTF8.GetBytes(path);
        var associatedData = new byte[HeaderSize + sizeof(long) + path8.Length];
        header.CopyTo(associatedData, 0);
        path8.CopyTo(associatedData, HeaderSize + sizeof(long));
        return associatedData;
    }

    /// <summary>
    /// Estimates how much plaintext is already on disk without decrypting anything. It returns 0
    /// for a missing or unreadable file, a bad header, or a stored length other than
    /// expectedLength, and the full length once the file reaches GetFileSize. Otherwise it returns
    /// the bytes in complete full-size chunks, capped at the stored length. Example: stored
    /// 2,500,000 with 64 + 1,048,604 + 500 bytes on disk gives 1,048,576.
    /// </summary>
    public static long ReadPlaintextLength(string path, long expectedLength) {
        try {
            using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.None, 0);
            var physicalLength = RandomAccess.GetLength(handle);
            Span<byte> header = stackalloc byte[HeaderSize];
            if (physicalLength < HeaderSize || RandomAccess.Read(handle, header, 0) != HeaderSize || !TryReadHeader(header, out var storedLength) || storedLength != expectedLength) {
                return 0;
            }

            if (physicalLength >= GetFileSize(storedLength)) {
                return storedLength;
            }

            var completeChunks = (physicalLength - HeaderSize) / (BlockSize + ChunkOverhead);
            return Math.Min(storedLength, completeChunks * BlockSize);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            return 0;
        }
    }

    public static SealedFileWriter CreateWriter(string path, byte[] passwordKey, string relativePath, long length) => SealedFileWriter.Create(path, passwordKey, relativePath, length);

    public static SealedFileWriter OpenWriter(string path, byte[] passwordKey, string relativePath, long expectedLength, long validatedLength) => SealedFileWriter.Reopen(path, passwordKey, relativePath, expectedLength, validatedLength);

    public static EncryptedFileStream OpenReader(string path, byte[] passwordKey, string relativePath) => EncryptedFileStream.Open(path, passwordKey, relativePath, false);

    public static EncryptedFileStream OpenAuthenticatedReader(string path, byte[] passwordKey, string relativePath) => EncryptedFileStream.Open(path, passwordKey, relativePath, true);

    /// <summary>
    /// Reads at most the bytes still owed, so the writer never gets more than length. If the input
    /// ends early, this throws before Finish and the writer is disposed with an incomplete file.
    /// progress receives each read's byte count.
    /// </summary>
    public static void EncryptStream(Stream input, long length, string path, byte[] passwordKey, string relativePath, Action<long>? progress = null, CancellationToken cancellation = default) {
        using var writer = CreateWriter(path, passwordKey, relativePath, length);
        var buffer = new byte[BlockSize];
        try {
            while (writer.Written < length) {
                cancellation.ThrowIfCancellationRequested();
                var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length - writer.Written));
                if (read == 0) {
                    throw new IOException(Translator.Translate(StringTable.StringEntry1008()));
                }

                writer.Write(buffer.AsSpan(0, read));
                progress?.Invoke(read);
            }

            writer.Finish();
        } finally {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Cancellation is checked after each read, so a block that has already been read is not
    /// written once cancellation is requested.
    /// </summary>
    public static void DecryptToStream(string path, Stream output, byte[] passwordKey, string relativePath, Action<long>? progress = null, CancellationToken cancellation = default) {
        using var reader = OpenReader(path, passwordKey, relativePath);
        var buffer = new byte[BlockSize];
        try {
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0) {
                cancellation.ThrowIfCancellationRequested();
                output.Write(buffer, 0, read);
                progress?.Invoke(read);
            }
        } finally {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Hashes the decrypted plaintext rather than the file bytes, and encodes the hash as URL-safe
    /// Base64.
    /// </summary>
    public static string ComputeBase64UrlHash(string path, byte[] passwordKey, string relativePath) {
        using var sealedStream = OpenReader(path, passwordKey, relativePath);
        return Base64Url.EncodeToString(SHA256.HashData(sealedStream));
    }
}
