using System.Net;
using System.Text.RegularExpressions;
using App.Strings;

namespace Playlists;

/// <summary>
/// Pulls candidate links out of a page's HTML.
/// </summary>
public static class HtmlLinkScanner
{
    private static readonly Regex AnchorRegex = new(
        StringTable.aFV(),
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HrefRegex = new(
        StringTable.aFv(),
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly string[] PathAndQueryMarkers = [
        StringTable.aFW(), StringTable.aFw(), StringTable.aFX(), StringTable.aFx(), "/playlist",
        StringTable.aFY(), StringTable.aFy(), StringTable.aFZ(), StringTable.aFz()
    ];
    private static readonly string[] BlockedHostFragments = [
        StringTable.afA(), StringTable.afa(), StringTable.afB(), StringTable.afb(),
        StringTable.afC(), StringTable.aeJ(), StringTable.aek(), StringTable.afc()
    ];
    private static readonly string[] BlockedPathFragments = [
        StringTable.afD(), StringTable.afd(), StringTable.afE(),
        StringTable.afe(), StringTable.afF(), StringTable.aff()
    ];

    /// <summary>
    /// Scan <paramref name="html"/> for href addresses and return up to <paramref name="max"/>
    /// distinct <c>http(s)</c> ones, resolved against <paramref name="baseUri"/>. Blocked
    /// addresses and the page itself are skipped; addresses matching
    /// <see cref="HasExcludedPathOrQuery"/> sort ahead of the rest.
    /// </summary>
    public static IReadOnlyList<Uri> ExtractLinks(Uri baseUri, string html, int max)
    {
        // Empty input or a non-positive cap short-circuits before any regex work.
        if (string.IsNullOrWhiteSpace(html) || max <= 0)
        {
            return Array.Empty<Uri>();
        }

        // Seen-set is keyed on the absolute URI, compared case-insensitively.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var candidates = new List<Uri>();
        foreach (Match anchor in AnchorRegex.Matches(html))
        {
            // Each anchor's captured group is rescanned for hrefs, so one anchor can contribute
            // several addresses.
            foreach (Match href in HrefRegex.Matches(anchor.Groups[StringTable.aFt()].Value))
            {
                // HTML entities are decoded first, so "&amp;" in an href becomes '&' before the
                // URI is parsed.
                var raw = WebUtility.HtmlDecode(href.Groups["url"].Value).Trim();
                if (raw.Length == 0
                    || raw.StartsWith(StringTable.aFU(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Protocol-relative addresses take the page's own scheme, so an https page keeps
                // its links on https.
                if (raw.StartsWith("//", StringComparison.Ordinal))
                {
                    raw = baseUri.Scheme + ":" + raw;
                }

                // Relative hrefs are resolved against the page address; anything that ends up
                // non-http(s) is dropped.
                if (!Uri.TryCreate(baseUri, raw, out var candidate)
                    || (candidate.Scheme != Uri.UriSchemeHttp && candidate.Scheme != Uri.UriSchemeHttps))
                {
                    continue;
                }

                // Skip the page itself, blocked addresses and repeats.
                if (candidate == baseUri || IsBlocked(candidate) || !seen.Add(candidate.AbsoluteUri))
                {
                    continue;
                }
                candidates.Add(candidate);
            }
        }
        // OrderByDescending on a bool puts marker matches first. The sort is stable, so document
        // order holds within each group. The cap applies after sorting and de-duplication, so
        // marker links are kept first.
        return candidates
            .OrderByDescending(HasExcludedPathOrQuery)
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// True when the address is detected by <see cref="UrlClassifier"/>, or its host or path
    /// contains one of the blocked fragments.
    /// </summary>
    public static bool IsBlocked(Uri uri)
    {
        // Addresses already detected by UrlClassifier count as blocked, so the scanner never
        // returns them.
        if (UrlClassifier.IsDetectedLink(uri))
        {
            return true;
        }

        var host = uri.Host.ToLowerInvariant();
        // Fragments match anywhere in the lowercased host or path as plain substrings, not on
        // label or segment boundaries.
        if (BlockedHostFragments.Any(fragment => host.Contains(fragment, StringComparison.Ordinal)))
        {
            return true;
        }
        var path = uri.AbsolutePath.ToLowerInvariant();
        return BlockedPathFragments.Any(fragment => path.Contains(fragment, StringComparison.Ordinal));
    }

    /// <summary>
    /// True when the path and query contain one of the marker fragments.
    /// </summary>
    public static bool HasExcludedPathOrQuery(Uri uri)
    {
        // The markers are checked against path and query together, so a marker can match in either
        // part.
        var pathAndQuery = (uri.AbsolutePath + uri.Query).ToLowerInvariant();
        return PathAndQueryMarkers.Any(marker => pathAndQuery.Contains(marker, StringComparison.Ordinal));
    }
}

/// <summary>
/// Recognises private, loopback and local-network destinations.
/// </summary>
public static class LocalAddressChecker
{
    /// <summary>
    /// True when <paramref name="uri"/> points at a loopback, private or local-network host:
    /// a private IP literal, a single-label host, a well-known local name or a local zone.
    /// </summary>
    public static bool IsPrivateUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri || string.IsNullOrEmpty(uri.Host))
        {
            return false;
        }
        if (uri.IsLoopback)
        {
            return true;
        }

        // Brackets are stripped so IPv6 literals parse, and a trailing dot is dropped so a fully
        // qualified "name." compares like "name".
        var host = uri.Host.Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        if (System.Net.IPAddress.TryParse(host, out var literal))
        {
            return IsPrivateAddress(literal);
        }

        // Any host without a dot, such as a bare machine name, is treated as local.
        var dotted = host.Contains('.', StringComparison.Ordinal);
        return !dotted
            || host == StringTable.afG()
            || host == StringTable.afg()
            || host == StringTable.afH()
            || host == StringTable.afh()
            || host.EndsWith(StringTable.afI(), StringComparison.Ordinal)
            || host.EndsWith(StringTable.afi(), StringComparison.Ordinal)
            || host.EndsWith(StringTable.afJ(), StringComparison.Ordinal)
            || host.EndsWith(StringTable.afj(), StringComparison.Ordinal)
            || host.EndsWith(StringTable.afK(), StringComparison.Ordinal)
            || host.EndsWith(StringTable.afk(), StringComparison.Ordinal)
            || host.EndsWith(StringTable.afL(), StringComparison.Ordinal)
            || host.EndsWith(StringTable.afl(), StringComparison.Ordinal)
            || host.EndsWith(StringTable.afM(), StringComparison.Ordinal);
    }

    /// <summary>
    /// True for loopback, the unspecified addresses, IPv6 unique-local, link-local and site-local,
    /// and the IPv4 ranges 10/8, 172.16/12, 192.168/16, 169.254/16, 100.64/10 and 0/8.
    /// </summary>
    public static bool IsPrivateAddress(System.Net.IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }
        if (System.Net.IPAddress.IsLoopback(address) || address.Equals(System.Net.IPAddress.Any) || address.Equals(System.Net.IPAddress.IPv6Any))
        {
            return true;
        }
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
        {
            var bytes = address.GetAddressBytes();
            // Unique-local fc00::/7 and link-local fe80::/10 are LAN-only.
            return (bytes[0] & 0xfe) == 0xfc
                || (bytes[0] == 0xfe && (bytes[1] & 0xc0) == 0x80)
                || address.IsIPv6SiteLocal;
        }

        var v4 = address.GetAddressBytes();
        // The second-octet bounds are inclusive: 172.16 through 172.31 and 100.64 through 100.127.
        return v4[0] == 10
            || (v4[0] == 172 && v4[1] >= 16 && v4[1] <= 31)
            || (v4[0] == 192 && v4[1] == 168)
            || (v4[0] == 169 && v4[1] == 254)
            || (v4[0] == 100 && v4[1] >= 64 && v4[1] <= 127)
            || v4[0] == 0;
    }
}
