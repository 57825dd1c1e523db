/*
 * Tests cover the remote-access service's parts that run without Windows: the JSON-line answer and
 * field helpers, the path checks on update requests, the SRP-6a password exchange and per-request
 * HMAC proofs of UacGate, copying an entry out of a single-file bundle, and the one-line log of
 * refused input. Several tests share files on disk, such as UacGate.VerifierPath and
 * InputLog.FilePath. The xUnit collection keeps them from running in parallel with each other. The
 * SRP test writes the verifier before it creates any gate and deletes it in finally, so the last
 * Pake call sees no enrollment.
 */
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvteFen.RemoteService;

namespace EvteFen.Tests;

// The remote-access service's logic that runs without Windows (the rest follows the code on Windows).
[Collection("Service")]
public class ServiceTests
{
    /// <summary>
    /// Clone detaches the root element from its JsonDocument, so the element stays usable after the
    /// document is gone.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    [Fact] // the JSON-line answers and the fields read from requests
    public void Wire_AnswersAndFields()
    {
        Assert.Equal("""{"ok":false,"why":"bad-request"}""", Wire.Refused("bad-request"));
        Assert.Equal("""{"ok":true}""", Wire.Ok());
        // "up" is the string "true" and "y" is 1.5, so the asserts below show that Flag accepts
        // only JSON true and Number falls back on a non-integer as well as on a missing field.
        var request = Json("""{ "cmd": "input", "down": true, "up": "true", "x": 12, "y": 1.5, "t": null }""");
        Assert.Equal("input", Wire.Text(request, "cmd"));
        Assert.Null(Wire.Text(request, "x"));
        Assert.True(Wire.Flag(request, "down"));
        Assert.False(Wire.Flag(request, "up"));
        Assert.Equal(12, Wire.Number(request, "x", 0));
        Assert.Equal(7, Wire.Number(request, "y", 7));
        Assert.Equal(7, Wire.Number(request, "missing", 7));
    }

    [Fact] // an update request naming anything but the two programs by full path is refused before any check
    public async Task ServiceUpdate_RefusesBadPathsAndAnUnsignedService()
    {
        // Builds a real updateFrom request from the two paths, so each case differs only in the
        // path values.
        async Task<string> Ask(string path, string app) =>
            await ServiceUpdate.HandleAsync(Json(JsonSerializer.Serialize(new { cmd = "updateFrom", path, app })), 1);
        var folder = Path.GetTempPath();
        // A bare file name, a wrong program name, a folder name 1100 characters long and a request
        // with no paths all give the same bad-request answer.
        Assert.Equal(Wire.Refused("bad-request"), await Ask("EvteFen.RemoteService.exe", Path.Combine(folder, "EvteFen.Desktop.exe")));
        Assert.Equal(Wire.Refused("bad-request"), await Ask(Path.Combine(folder, "Other.exe"), Path.Combine(folder, "EvteFen.Desktop.exe")));
        Assert.Equal(Wire.Refused("bad-request"), await Ask(Path.Combine(folder, "EvteFen.RemoteService.exe"), Path.Combine(folder, new string('a', 1100), "EvteFen.Desktop.exe")));
        Assert.Equal(Wire.Refused("bad-request"), await ServiceUpdate.HandleAsync(Json("""{ "cmd": "updateFrom" }"""), 1));
        // Here the service itself carries no signature, so even well-formed paths are refused.
        Assert.Equal(Wire.Refused("service-unsigned"), await Ask(Path.Combine(folder, "EvteFen.RemoteService.exe"), Path.Combine(folder, "EvteFen.Desktop.exe")));
    }

    /// <summary>The client side of SRP-6a, as the desktop program runs it.</summary>
    private sealed class Client(string password)
    {
        private readonly BigInteger _a = UacGate.Number(RandomNumberGenerator.GetBytes(32));
        /// <summary>
        /// The public ephemeral value, A = g^a mod N, computed from the 32-byte secret _a.
        /// </summary>
        public BigInteger A => BigInteger.ModPow(UacGate.G, _a, UacGate.N);
        public byte[] Key = [];
        public byte[] M1 = [];

        public void Answer(string saltHex, string bHex)
        {
            var salt = Convert.FromHexString(saltHex);
            var B = UacGate.Number(Convert.FromHexString(bHex));
            // The scrambler u hashes the padded A and B, so both sides must pad to the same width.
            var u = UacGate.Number(UacGate.Hash(UacGate.Pad(A), UacGate.Pad(B)));
            // The "Identity:password" form must match what the test hashes into the verifier
            // ("uac:correct horse"), or even the right password fails.
            var x = UacGate.Number(UacGate.Hash(salt, SHA256.HashData(Encoding.UTF8.GetBytes(UacGate.Identity + ":" + password))));
            // B − k·g^x is taken mod N twice because BigInteger's % keeps the dividend's sign;
            // e.g. with N = 7, −3 % 7 is −3, and (−3 + 7) % 7 gives 4.
            var baseValue = ((B - UacGate.K * BigInteger.ModPow(UacGate.G, x, UacGate.N)) % UacGate.N + UacGate.N) % UacGate.N;
            // The shared secret S = base^(a + u·x) mod N is hashed after padding to become the
            // session key used for proofs.
            Key = UacGate.Hash(UacGate.Pad(BigInteger.ModPow(baseValue, _a + u * x, UacGate.N)));
            M1 = UacGate.Hash(UacGate.Pad(A), UacGate.Pad(B), Key);
        }
    }

    [Fact] // an honest client proves the password and its input; a wrong password, a replay or a changed input is refused
    public void UacGate_ProofExchange()
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var x = UacGate.Number(UacGate.Hash(salt, SHA256.HashData(Encoding.UTF8.GetBytes("uac:correct horse"))));
        // The enrollment file holds the salt and the padded verifier g^x mod N, both as hex.
        File.WriteAllText(UacGate.VerifierPath, JsonSerializer.Serialize(new { salt = Convert.ToHexString(salt), verifier = Convert.ToHexString(UacGate.Pad(BigInteger.ModPow(UacGate.G, x, UacGate.N))) }));
        try
        {
            var gate = new UacGate();
            Assert.True(Wire.Flag(Json(gate.Info()), "enrolled"));
            // Pake2 before any Pake round is refused on order, not on the proof value.
            Assert.Equal(Wire.Refused("uac-pake-order"), gate.Pake2(Json("""{ "M1": "00" }""")));

            var wrong = new Client("battery staple");
            var round1 = Json(gate.Pake(Json($$"""{ "A": "{{Convert.ToHexString(UacGate.Pad(wrong.A))}}" }""")));
            wrong.Answer(Wire.Text(round1, "salt")!, Wire.Text(round1, "B")!);
            // With a wrong password the client's M1 differs from the server's, so the gate answers
            // uac-password and gives no M2.
            Assert.Equal(Wire.Refused("uac-password"), gate.Pake2(Json($$"""{ "M1": "{{Convert.ToHexString(wrong.M1)}}" }""")));

            var honest = new Client("correct horse");
            round1 = Json(gate.Pake(Json($$"""{ "A": "{{Convert.ToHexString(UacGate.Pad(honest.A))}}" }""")));
            honest.Answer(Wire.Text(round1, "salt")!, Wire.Text(round1, "B")!);
            var round2 = Json(gate.Pake2(Json($$"""{ "M1": "{{Convert.ToHexString(honest.M1)}}" }""")));
            Assert.True(Wire.Flag(round2, "ok"));
            // The gate returns M2 = H(pad(A), M1, Key) in lower-case hex, which lets the client
            // check the server holds the same key.
            Assert.Equal(Convert.ToHexStringLower(UacGate.Hash(UacGate.Pad(honest.A), honest.M1, honest.Key)), Wire.Text(round2, "M2"));

            var input = Json("""{ "cmd": "input", "kind": "button", "b": "left", "down": true }""");
            // A proof pairs a counter n with an HMAC, keyed by the session key, over the canonical
            // form of the request and n.
            JsonElement Proof(long n, JsonElement request) => Json($$"""{ "n": {{n}}, "mac": "{{Convert.ToHexString(HMACSHA256.HashData(honest.Key, Encoding.UTF8.GetBytes(UacGate.Canonical(request, n))))}}" }""");
            // A null result means the request is accepted.
            Assert.Null(gate.Verify(input, Proof(1, input)));
            // Reusing counter 1 is refused, so each n is accepted once.
            Assert.Equal("uac-proof:replay", gate.Verify(input, Proof(1, input)));
            var changed = Json("""{ "cmd": "input", "kind": "button", "b": "right", "down": true }""");
            // The mac was made over the left-button request, so applying it to the right-button
            // one fails the comparison.
            Assert.Equal("uac-proof:mismatch", gate.Verify(changed, Proof(2, input)));
            Assert.Equal("uac-proof:malformed", gate.Verify(input, Json("""{ "n": 3 }""")));
            // A fresh gate has no session key, so any proof is refused as none.
            Assert.Equal("uac-proof:none", new UacGate().Verify(input, Proof(1, input)));
        }
        finally
        {
            File.Delete(UacGate.VerifierPath);
        }
        Assert.Equal(Wire.Refused("uac-not-enrolled"), new UacGate().Pake(Json("""{ "A": "02" }""")));
    }

    [Fact] // the media helper is read out of the desktop app's single-file bundle, compressed or not
    public void BundleFile_CopiesAnEntryOutOfABundle()
    {
        byte[] plain = Encoding.UTF8.GetBytes("plain payload");
        byte[] helper = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("helper payload ", 50)));
        var deflated = new MemoryStream();
        using (var deflate = new DeflateStream(deflated, CompressionLevel.Optimal, leaveOpen: true)) deflate.Write(helper);

        var bundle = new MemoryStream();
        var writer = new BinaryWriter(bundle);
        writer.Write(Encoding.ASCII.GetBytes("host code ... "));
        // Reserves 8 bytes for the header offset, which is patched in once the header's position
        // is known.
        long markerAt = bundle.Position;
        writer.Write(0L);
        // The 8-byte offset sits immediately before this fixed 32-byte sequence.
        writer.Write(Convert.FromHexString("8b1202b96a612038727b930214d7a03213f5b9e6efae3318ee3b2dce24b36aae"));
        long plainAt = bundle.Position; writer.Write(plain);
        long helperAt = bundle.Position; writer.Write(deflated.ToArray());
        long header = bundle.Position;
        // BinaryWriter writes the string with a length prefix, which the reader must also use.
        writer.Write(6u); writer.Write(0u); writer.Write(2); writer.Write("bundle-id");
        for (int i = 0; i < 5; i++) writer.Write(0L);
        // A compressed size of 0 marks this entry as stored, so it is copied byte for byte.
        writer.Write(plainAt); writer.Write((long)plain.Length); writer.Write(0L); writer.Write((byte)1); writer.Write("plain.txt");
        // This entry gives the deflated length as its compressed size and the original length as
        // its size, so it is inflated on copy.
        writer.Write(helperAt); writer.Write((long)helper.Length); writer.Write(deflated.Length); writer.Write((byte)1); writer.Write("media/win-x64/helper.exe");
        bundle.Position = markerAt; writer.Write(header);

        var folder = Directory.CreateTempSubdirectory().FullName;
        Assert.True(BundleFile.TryCopy(bundle, "media/win-x64/helper.exe", Path.Combine(folder, "helper.exe")));
        Assert.Equal(helper, File.ReadAllBytes(Path.Combine(folder, "helper.exe")));
        Assert.True(BundleFile.TryCopy(bundle, "plain.txt", Path.Combine(folder, "plain.txt")));
        Assert.Equal(plain, File.ReadAllBytes(Path.Combine(folder, "plain.txt")));
        Assert.False(BundleFile.TryCopy(bundle, "missing.exe", Path.Combine(folder, "missing.exe")));
        // 5000 zero bytes hold no bundle marker, so the copy fails rather than throwing.
        Assert.False(BundleFile.TryCopy(new MemoryStream(new byte[5000]), "plain.txt", Path.Combine(folder, "none.txt")));
    }

    [Fact] // the service log and the log of refused input take one line each
    public void Logs_WriteOneLineEach()
    {
        // Deleting first leaves exactly one line for Assert.Single.
        File.Delete(InputLog.FilePath);
        new InputLog().Refused("uac-proof", "kind=key;\nat=service");
        var line = Assert.Single(File.ReadAllLines(InputLog.FilePath));
        // The newline in the detail is written as a space, so one refusal always stays one line.
        Assert.EndsWith("\tInput refused: uac-proof\tkind=key; at=service", line);
        Assert.Matches(@"^\d{4}-\d\d-\d\dT", line);
    }
}
