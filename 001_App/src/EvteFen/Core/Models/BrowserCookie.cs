/*
 * Records for one cookie and for a captured set of an optional header, a string map and optional
 * secure entries.
 */
namespace EvteFen.Core.Models;

public sealed record BrowserCookie(string Name, string Value, string Domain, bool Secure = false);

public sealed record CaptureCookieSet(
    string? Header,
    IReadOnlyDictionary<string, string> Domains,
    IReadOnlyCollection<string>? Secure = null)
{
    public static readonly CaptureCookieSet None = new((string?)null, null!);
}
