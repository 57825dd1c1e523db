/*
 * Stretches a secret with Argon2id into a master key, splits it with HKDF-SHA256 into an auth key
 * string and a wrap key, and seals byte arrays and JSON values with AES-GCM. Each sealed value is
 * base64url text of nonce, ciphertext and tag, and the purpose string is bound as associated data,
 * so a value opens only with the same key and purpose. Unsealing and decoding report failure by
 * returning null instead of throwing. SessionKeys holds three keys derived from one key and can
 * wipe them, and JsonSettings supplies the serializer options used for sealed JSON.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Konscious.Security.Cryptography;

namespace App.Completions;

/// <summary>
/// 暗号化と鍵派生の純粋関数群。<br/>
/// secret を Argon2id で 1 本の master key に stretch し、用途別の鍵を
/// HKDF-SHA256 で派生する。データは AES-GCM で封をする。
/// </summary>
public static class Sealing
{
    public const int ArgonIterations = 3;
    public const int PartLimit = 40;
    public const int CompactLength = 8;
    public const int LongKeyLength = 64;

    /// <summary>AES-GCM の nonce のバイト数。</summary>
    private const int NonceLength = 12;

    /// <summary>AES-GCM のタグ、ソルト、トークンのバイト数。</summary>
    private const int TagLength = 16;

    /// <summary>
    /// A null value becomes empty, then it is trimmed, NFKC-folded and lowercased invariantly, so "
    /// ＡＢＣ " gives "abc".
    /// </summary>
    public static string NormalizeText(string? value) =>
        (value ?? string.Empty)
            .Trim()
            .Normalize(NormalizationForm.FormKC)
            .ToLower(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>識別子を SHA-256 で ID に変換する（原文を持たなくても一致を判定できる）。</summary>
    public static string ComputeDigest(string value) =>
        Base64Url.EncodeToString(SHA256.HashData(Encoding.UTF8.GetBytes(Resources.FormatStrings.V3CredentialPrefix() + value)));

    /// <summary>
    /// account と secret から認証用の鍵と wrap 用の鍵を派生する。
    /// </summary>
    public static DerivedKeyPair DeriveKeys(string account, string secret)
    {
        // account から決まる固定ソルト。
        var verifierSalt = SHA256.HashData(Encoding.UTF8.GetBytes(Resources.FormatStrings.V3VerifierSaltInfo() + account))[..TagLength];
        // NFKC folding makes equivalent spellings of the secret produce the same bytes and
        // therefore the same keys.
        var secretBytes = Encoding.UTF8.GetBytes((secret ?? string.Empty).Normalize(NormalizationForm.FormKC));

        // The salt depends only on the account, so the same account and secret always yield the
        // same keys. MemorySize is in KiB, giving 64 MiB, one lane and three passes.
        using var stretch = new Argon2id(secretBytes)
        {
            Salt = verifierSalt,
            DegreeOfParallelism = 1,
            Iterations = 3,
            MemorySize = 64 * 1024,
        };
        // The 32-byte master key is never returned; only keys derived from it leave this method.
        var masterKey = stretch.GetBytes(32);
        // The finally block zeroes the master key and secret bytes even if derivation throws. The
        // HKDF results are new arrays, so the returned keys are not affected.
        try
        {
            // 32 bytes encode to 43 unpadded base64url characters. The wrap key stays raw bytes
            // for use with AES-GCM.
            var authKey = Base64Url.EncodeToString(Derive(masterKey, Resources.FormatStrings.V3AuthInfo()));
            var wrapKey = Derive(masterKey, Resources.FormatStrings.V3WrapKeyInfo());

            return new DerivedKeyPair(authKey, wrapKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(masterKey);
            CryptographicOperations.ZeroMemory(secretBytes);
        }
    }

    /// <summary>
    /// 32 random bytes, the key size AES-256 takes in EncryptPayload.
    /// </summary>
    public static byte[] GenerateKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// 16 random bytes encode to a 22-character base64url string.
    /// </summary>
    public static string GenerateToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(TagLength));

    // ---------------------------------------------------------------------------
    // 暗号化 / 復号
    // ---------------------------------------------------------------------------

    public static string SealBytes(byte[] wrapKey, byte[] plain, string purpose) =>
        EncryptPayload(wrapKey, plain, Resources.FormatStrings.V3WrapidPrefix() + purpose);

    /// <summary>復号できなければ null を返す。</summary>
    public static byte[]? UnsealBytes(byte[] wrapKey, string sealedValue, string purpose) =>
        DecryptPayload(wrapKey, sealedValue, Resources.FormatStrings.V3WrapidPrefix() + purpose);

    /// <summary>鍵から用途別の鍵セットを派生する。</summary>
    public static SessionKeys DeriveRecordKeys(byte[] key) =>
        new SessionKeys(
            Derive(key, Resources.FormatStrings.RecordKeyInfo()),
            Derive(key, Resources.FormatStrings.SignalKeyInfo()),
            Derive(key, Resources.FormatStrings.DeviceKeyInfo()));

    /// <summary>
    /// 値を JSON にして鍵で暗号化する。
    /// </summary>
    public static string SealJson<T>(byte[] key, T value, string purpose) =>
        EncryptPayload(key, JsonSerializer.SerializeToUtf8Bytes(value, JsonSettings.CompactJsonOptions), purpose);

    /// <summary>復号できなければ null を返す。</summary>
    public static T? UnsealJson<T>(byte[] key, string sealedValue, string purpose)
        where T : class
    {
        // A decode, length or authentication failure ends here as null.
        var plain = DecryptPayload(key, sealedValue, purpose);
        if (plain is null)
        {
            return null;
        }

        try
        {
            // A JsonException also yields null, so callers cannot tell a shape mismatch from a
            // failed decryption.
            return JsonSerializer.Deserialize<T>(plain, JsonSettings.CompactJsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string EncryptPayload(byte[] key, ReadOnlySpan<byte> plain, string purpose)
    {
        // すべて 0 の鍵は使わない。
        if (!key.AsSpan().ContainsAnyExcept((byte)0))
        {
            throw new CryptographicException(Resources.FormatStrings.ZeroKeyMessage());
        }

        // Layout is nonce (12) | ciphertext (same length as plain) | tag (16). For example, 5
        // plain bytes give 33 bytes, which encode to 44 characters.
        var output = new byte[NonceLength + plain.Length + TagLength];
        var nonce = output.AsSpan(0, NonceLength);
        // A fresh random nonce per call makes two seals of the same plaintext differ.
        RandomNumberGenerator.Fill(nonce);

        using var aes = new AesGcm(key, TagLength);
        // The purpose string is authenticated but not stored, so the reader must supply the
        // identical string.
        aes.Encrypt(nonce, plain, output.AsSpan(NonceLength, plain.Length), output.AsSpan(NonceLength + plain.Length, TagLength), Encoding.UTF8.GetBytes(purpose));

        return Base64Url.EncodeToString(output);
    }

    /// <summary>復号できなければ null を返す。</summary>
    public static byte[]? DecryptPayload(byte[] key, string sealedValue, string purpose)
    {
        // Null or empty input returns null without touching the key.
        if (string.IsNullOrEmpty(sealedValue))
        {
            return null;
        }

        byte[] raw;
        try
        {
            // Invalid base64url is reported as null instead of as a FormatException.
            raw = Base64Url.DecodeFromChars(sealedValue);
        }
        catch (FormatException)
        {
            return null;
        }

        // Fewer than 28 bytes cannot hold a nonce and a tag.
        if (raw.Length < NonceLength + TagLength)
        {
            return null;
        }

        // The offsets mirror EncryptPayload's layout, so the ciphertext is whatever lies between
        // the nonce and the trailing tag.
        var cipherLength = raw.Length - NonceLength - TagLength;
        var plain = new byte[cipherLength];
        try
        {
            using var aes = new AesGcm(key, TagLength);
            // A wrong key, altered bytes or a different purpose fail the tag check, which the
            // catch turns into null.
            aes.Decrypt(raw.AsSpan(0, NonceLength), raw.AsSpan(NonceLength, cipherLength), raw.AsSpan(NonceLength + cipherLength, TagLength), plain, Encoding.UTF8.GetBytes(purpose));
            return plain;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------------------
    // Base64url
    // ---------------------------------------------------------------------------

    public static string EncodeBase64Url(byte[] value) => Base64Url.EncodeToString(value);

    /// <summary>
    /// Same decoding as in DecryptPayload: null for empty or malformed text.
    /// </summary>
    public static byte[]? DecodeBase64Url(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }

        try
        {
            return Base64Url.DecodeFromChars(value);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    // ---------------------------------------------------------------------------
    // 内部
    // ---------------------------------------------------------------------------

    private static byte[] Derive(byte[] key, string info) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, key, 32, salt: null, info: Encoding.UTF8.GetBytes(info));
}

/// <summary>
/// 認証用と wrap 用の 2 本の鍵。どちらも master key から派生する。
/// </summary>
public sealed record DerivedKeyPair(string AuthKey, byte[] WrapKey);

/// <summary>用途別の鍵セット。</summary>
public sealed record SessionKeys(byte[] RecordKey, byte[] SignalKey, byte[] DeviceKey)
{
    /// <summary>すべての鍵を 0 で消去する。</summary>
    public void Wipe()
    {
        // The arrays are overwritten in place, so every holder of these references sees zeros
        // afterwards.
        CryptographicOperations.ZeroMemory(RecordKey);
        CryptographicOperations.ZeroMemory(SignalKey);
        CryptographicOperations.ZeroMemory(DeviceKey);
    }
}

/// <summary>
/// Writes camelCase names and omits null properties, and reads names case-insensitively. The
/// indented variant copies these settings and only adds indentation.
/// </summary>
internal static class JsonSettings
{
    /// <summary>コンパクトな JSON。</summary>
    public static readonly JsonSerializerOptions CompactJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>インデント付きの JSON。</summary>
    public static readonly JsonSerializerOptions IndentedJsonOptions = new(CompactJsonOptions)
    {
        WriteIndented = true,
    };
}
