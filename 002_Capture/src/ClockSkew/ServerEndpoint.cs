/*
 * Resolves the server's base address from an environment override or, failing that, from a
 * built-in value rebuilt from two byte tables, always ending with a slash.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvteFen.Desktop.Models;

namespace ClockSkew;

internal static class ServerEndpoint
{
    public static Uri GetServerUri()
    {
        // The EVTEFEN_SERVER setting, where one is given, takes the place of the built-in address.
        string? configured = Environment.GetEnvironmentVariable("EVTEFEN_SERVER");
        // A blank or whitespace-only override is ignored; a given one is trimmed first.
        var value = string.IsNullOrWhiteSpace(configured) ? Encoding.UTF8.GetString(EncodedAddress()) : configured.Trim();

        // The trailing slash makes relative paths resolve under the last segment instead of
        // replacing it.
        if (!value.EndsWith("/", StringComparison.Ordinal))
        {
            value += "/";
        }

        return new Uri(value, UriKind.Absolute);
    }

    private static byte[] EncodedAddress()
    {
        ReadOnlySpan<byte> facts = [0x57, 0x70, 0xff, 0x22, 0x1a, 0x5c, 0x37, 0x28, 0x7d, 0x42, 0x51, 0xd3, 0xe8, 0x5f, 0x93, 0xf4, 0x3c, 0x2a, 0x8a, 0xa0, 0xc2, 0x68, 0x65, 0xba, 0x88, 0x84];
        ReadOnlySpan<byte> guards = [0x3f, 0x04, 0x8b, 0x52, 0x69, 0x66, 0x18, 0x07, 0x1c, 0x32, 0x38, 0xfd, 0x8b, 0x33, 0xfa, 0x84, 0x54, 0x4f, 0xeb, 0xd2, 0xb6, 0x00, 0x4b, 0xd9, 0xe7, 0xe9];
        return Weave(facts, guards);
    }

    private static byte[] Weave(ReadOnlySpan<byte> facts, ReadOnlySpan<byte> guards)
    {
        // Output length follows facts, so guards must be at least as long; each byte is XORed with
        // its partner.
        var raw = new byte[facts.Length];
        for (var z = 0; z < raw.Length; z += 1)
        {
            raw[z] = (byte)(facts[z] ^ guards[z]);
        }

        return raw;
    }
}
