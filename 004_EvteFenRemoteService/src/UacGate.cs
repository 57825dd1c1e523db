using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace EvteFen.RemoteService;

/// <summary>
/// The proof that lets input through while a UAC prompt shows: SRP-6a (a two-round password-authenticated
/// key exchange) over the 2048-bit MODP group of RFC 3526 with generator 2 and SHA-256, built on .NET's
/// BigInteger, SHA-256 and HMAC. The service holds only the password's verifier, in uac-verifier.json
/// beside it (<c>{"salt": hex, "verifier": hex}</c>, v = g^x with x = H(salt | H("uac:" + password))),
/// which an administrator writes when setting the password. The exchange gives both sides a key; each
/// input then carries <c>"uac": {"n": counter, "mac": HMAC-SHA256(key, the input's fields)}</c>.
/// </summary>
internal sealed class UacGate
{
    public const string Identity = "uac";
    private const int Length = 256;
    private static readonly TimeSpan ProofLife = TimeSpan.FromMinutes(10);

    internal static readonly BigInteger N = BigInteger.Parse("00" +
        "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DD" +
        "EF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7ED" +
        "EE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F" +
        "83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3B" +
        "E39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA0510" +
        "15728E5A8AACAA68FFFFFFFFFFFFFFFF", NumberStyles.HexNumber, CultureInfo.InvariantCulture);

    internal static readonly BigInteger G = 2;

    private readonly object _sync = new();
    private (BigInteger A, BigInteger B, BigInteger b, BigInteger v)? _pending;
    private byte[]? _key;
    private DateTime _keyAt;
    private long _lastCounter;

    public static string VerifierPath => Path.Combine(AppContext.BaseDirectory, "uac-verifier.json");

    /// <summary>Whether a password is set, and the parameters of the exchange.</summary>
    public string Info() => Wire.Object(w =>
    {
        w.WriteBoolean("ok", true);
        w.WriteBoolean("enrolled", ReadVerifier() is not null);
        w.WriteString("method", "srp6a");
        w.WriteString("group", "rfc3526-2048");
        w.WriteNumber("generator", 2);
        w.WriteString("hash", "sha-256");
        w.WriteString("identity", Identity);
    });

    /// <summary>Round one: takes the client's A, answers the salt and B.</summary>
    public string Pake(JsonElement request)
    {
        if (ReadVerifier() is not { } verifier) return Wire.Refused("uac-not-enrolled");
        if (FromHex(Wire.Text(request, "A")) is not { } a || a % N == 0) return Wire.Refused("bad-request");

        var b = new BigInteger(RandomNumberGenerator.GetBytes(32), isUnsigned: true, isBigEndian: true);
        var B = (K * verifier.V + BigInteger.ModPow(G, b, N)) % N;
        lock (_sync) _pending = (a, B, b, verifier.V);
        return Wire.Object(w =>
        {
            w.WriteBoolean("ok", true);
            w.WriteString("salt", Convert.ToHexStringLower(verifier.Salt));
            w.WriteString("B", Hex(B));
        });
    }

    /// <summary>Round two: checks the client's M1, which only a client that knows the password can give, and answers M2.</summary>
    public string Pake2(JsonElement request)
    {
        (BigInteger A, BigInteger B, BigInteger b, BigInteger v) pending;
        lock (_sync)
        {
            if (_pending is not { } started) return Wire.Refused("uac-pake-order");
            pending = started;
            // One try per exchange: a wrong M1 needs a new round one.
            _pending = null;
        }

        var u = Number(Hash(Pad(pending.A), Pad(pending.B)));
        var S = BigInteger.ModPow(pending.A * BigInteger.ModPow(pending.v, u, N) % N, pending.b, N);
        var key = Hash(Pad(S));
        var expected = Hash(Pad(pending.A), Pad(pending.B), key);
        if (FromHexBytes(Wire.Text(request, "M1")) is not { } m1 || !CryptographicOperations.FixedTimeEquals(m1, expected))
        {
            return Wire.Refused("uac-password");
        }

        lock (_sync)
        {
            _key = key;
            _keyAt = DateTime.UtcNow;
            _lastCounter = 0;
        }
        return Wire.Object(w =>
        {
            w.WriteBoolean("ok", true);
            w.WriteString("M2", Convert.ToHexStringLower(Hash(Pad(pending.A), expected, key)));
        });
    }

    /// <summary>Null when <paramref name="proof"/> proves the input with the exchanged key, else why not.</summary>
    public string? Verify(JsonElement request, JsonElement proof)
    {
        long counter = Wire.Number(proof, "n", 0);
        if (counter <= 0 || FromHexBytes(Wire.Text(proof, "mac")) is not { } mac) return "uac-proof:malformed";
        lock (_sync)
        {
            if (_key is null) return "uac-proof:none";
            if (DateTime.UtcNow - _keyAt > ProofLife) return "uac-proof:expired";
            if (counter <= _lastCounter) return "uac-proof:replay";
            if (!CryptographicOperations.FixedTimeEquals(mac, HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes(Canonical(request, counter)))))
                return "uac-proof:mismatch";
            _lastCounter = counter;
            return null;
        }
    }

    /// <summary>The fields of an input request that its proof covers, in a fixed order.</summary>
    internal static string Canonical(JsonElement request, long counter) => string.Join('|',
        counter.ToString(CultureInfo.InvariantCulture),
        Wire.Text(request, "kind") ?? string.Empty,
        Wire.Number(request, "x", 0), Wire.Number(request, "y", 0),
        Wire.Text(request, "b") ?? string.Empty, Wire.Flag(request, "down") ? 1 : 0,
        Wire.Number(request, "dx", 0), Wire.Number(request, "dy", 0),
        Wire.Number(request, "scan", 0), Wire.Number(request, "vk", 0), Wire.Flag(request, "extended") ? 1 : 0,
        Wire.Text(request, "text") ?? string.Empty);

    /// <summary>k = H(N | PAD(g)), the multiplier of SRP-6a.</summary>
    internal static readonly BigInteger K = Number(Hash(Pad(N), Pad(G)));

    internal static byte[] Hash(params byte[][] parts) => SHA256.HashData(parts.SelectMany(part => part).ToArray());

    internal static BigInteger Number(byte[] bytes) => new(bytes, isUnsigned: true, isBigEndian: true);

    internal static byte[] Pad(BigInteger value)
    {
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        return bytes.Length >= Length ? bytes : [.. new byte[Length - bytes.Length], .. bytes];
    }

    private static string Hex(BigInteger value) => Convert.ToHexStringLower(Pad(value));

    private static BigInteger? FromHex(string? hex) => FromHexBytes(hex) is { } bytes ? Number(bytes) : null;

    private static byte[]? FromHexBytes(string? hex)
    {
        if (string.IsNullOrEmpty(hex) || hex.Length > 2 * Length) return null;
        try { return Convert.FromHexString(hex); }
        catch (FormatException) { return null; }
    }

    private static (byte[] Salt, BigInteger V)? ReadVerifier()
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(VerifierPath));
            return FromHexBytes(Wire.Text(document.RootElement, "salt")) is { } salt && FromHex(Wire.Text(document.RootElement, "verifier")) is { } v && v > 0
                ? (salt, v)
                : null;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
