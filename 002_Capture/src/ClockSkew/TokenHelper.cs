/*
 * Helpers for URL-safe base64 tokens, random nonces and checking a timestamp against a ten-minute
 * window.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace ClockSkew;

internal static class TokenHelper
{
    private static readonly JsonSerializerOptions JsonDetails = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(10);

    public static bool IsWithinTolerance(DateTimeOffset issuedAt)
    {
        var age = DateTimeOffset.UtcNow - issuedAt;
        // Both bounds are exclusive: issued 9 minutes ahead or behind passes, exactly 10 fails.
        return age > -Tolerance && age < Tolerance;
    }

    public static string CreateNonce()
    {
        // 18 bytes encode to exactly 24 characters, so no padding is trimmed.
        return Token(RandomNumberGenerator.GetBytes(18));
    }

    private static byte[] Value(string value)
    {
        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four; a 22-character value gets two equals signs.
        normalized = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
        return Convert.FromBase64String(normalized);
    }

    private static string Token(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
