using System.Text.RegularExpressions;
using App.Strings;

namespace Playlists;

/// <summary>
/// Recognises media URLs. URLs arrive either as <c>evtefen://</c> deep links or as plain
/// <c>http(s)</c> addresses.
/// </summary>
public static class UrlParser
{
    /// <summary>The custom URI scheme of the deep links.</summary>
    public const string EvtefenSite = "evtefen";

    /// <summary>The action segment of an audio deep link: <c>evtefen://audio</c>.</summary>
    public const string AudioSegment = "audio";

    /// <summary>The <c>evtefen://follow</c> action.</summary>
    public const string FollowAction = "follow";

    private const int MaxUrlLength = 2048;

    /// <summary>Hard cap on a whole <c>evtefen://</c> deep link.</summary>
    private const int MaxDeepLinkLength = 6144;

    private static readonly Regex HostRegex = new(
        StringTable.aeF(),
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly (string Host, string Name)[] KnownHosts =
    [
        (StringTable.aef(), StringTable.aeG()),
        ("go.youtube.com", StringTable.aeG()),
        (StringTable.aeg(), StringTable.aeG()),
        (StringTable.aeH(), StringTable.Mt()),
        (StringTable.aeh(), StringTable.aeI()),
        (StringTable.aei(), StringTable.MB()),
        (StringTable.aeJ(), StringTable.ly()),
        (StringTable.aej(), StringTable.ly()),
        (StringTable.aeK(), StringTable.kQ()),
        (StringTable.aek(), StringTable.kQ()),
        (StringTable.aEE(), StringTable.aeL()),
        (StringTable.ael(), StringTable.aeM()),
        (StringTable.aem(), StringTable.aeM()),
        (StringTable.aeN(), StringTable.aen()),
        (StringTable.aeO(), StringTable.aen()),
        (StringTable.aeo(), StringTable.aeP()),
        (StringTable.aep(), StringTable.aeQ()),
        (StringTable.aeq(), StringTable.MW()),
        (StringTable.aeR(), StringTable.mG()),
        (StringTable.aer(), StringTable.mG()),
        (StringTable.aeS(), StringTable.MH()),
        (StringTable.aEG(), StringTable.lW()),
        (StringTable.aes(), StringTable.aeT()),
        (StringTable.aet(), StringTable.aeU()),
        (StringTable.aeu(), StringTable.aeV()),
        (StringTable.aev(), StringTable.aeW()),
        (StringTable.aew(), StringTable.aeW()),
        (StringTable.aeX(), StringTable.aex()),
        (StringTable.aeY(), StringTable.aey()),
        (StringTable.aeZ(), StringTable.aez()),
        (StringTable.aFA(), StringTable.aFa()),
        (StringTable.aFB(), StringTable.aFb()),
        (StringTable.aFC(), StringTable.aFc()),
        (StringTable.aFD(), StringTable.aFc()),
        (StringTable.aFd(), StringTable.aFE()),
        (StringTable.aFe(), StringTable.aFF()),
        (StringTable.aFf(), StringTable.aFG()),
        (StringTable.aFg(), StringTable.aFH()),
        (StringTable.aFh(), StringTable.aFI()),
        (StringTable.aFi(), StringTable.aFJ()),
        (StringTable.aFj(), StringTable.aFK()),
        (StringTable.aFk(), StringTable.aFL()),
        (StringTable.aFl(), StringTable.aFM()),
        (StringTable.aFm(), StringTable.aFN()),
        (StringTable.aFn(), StringTable.aFN()),
        (StringTable.aFO(), StringTable.aFo()),
        (StringTable.aFP(), StringTable.aFo()),
        (StringTable.aFp(), StringTable.aFQ()),
        (StringTable.aFq(), StringTable.aFR()),
        (StringTable.aFr(), StringTable.aFS()),
        (StringTable.aFs(), StringTable.aFT())
    ];

    private static readonly string[] PathSuffixes =
    [
        StringTable.vj(), StringTable.vK(), StringTable.vk(), StringTable.vL(), StringTable.vl(),
        StringTable.vM(), StringTable.vm(), StringTable.vo(), StringTable.vR(), StringTable.vr(),
        StringTable.vS(), StringTable.vs(), StringTable.vT(), StringTable.vt(), StringTable.vu(),
        StringTable.vV(), StringTable.vv()
    ];

    /// <summary>
    /// Try to classify <paramref name="raw"/> as a media URL: a plain <c>http(s)</c> address whose
    /// host is a known media site or whose path ends in a known suffix. A known host whose path is
    /// the bare site root (or one of a few excluded sections) is not treated as media.
    /// </summary>
    public static ParsedLink? ParseLink(string? raw)
    {
        var trimmed = raw?.Trim();
        // Inner whitespace is rejected rather than trimmed, so pasted text holding several words
        // or addresses is never treated as one link.
        if (string.IsNullOrEmpty(trimmed)
            || trimmed.Length > MaxUrlLength
            || trimmed.Any(char.IsWhiteSpace)
            || !Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
            || !string.IsNullOrEmpty(uri.UserInfo)
            || uri.IsLoopback || string.IsNullOrEmpty(uri.Host))
        {
            return null;
        }

        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.ToLowerInvariant();
        // The first matching entry wins, and FirstOrDefault yields a default tuple with a null
        // Host when none matches. A subdomain matches only on a dot boundary, so a host that
        // merely ends in the same letters is not counted.
        var dedicated = KnownHosts.FirstOrDefault(e => host == e.Host || host.EndsWith("." + e.Host, StringComparison.Ordinal));
        // Paths are lowercased above, so suffixes are compared ordinally and must be stored in
        // lowercase to ever match.
        var hasSuffix = PathSuffixes.Any(s => path.EndsWith(s, StringComparison.Ordinal));
        if (dedicated.Host is null && !hasSuffix)
        {
            return null;
        }

        // A recognised host alone is not enough: its bare root, an empty path and the /row/ and
        // /dich/ sections are rejected. A known suffix always keeps the link, even on those paths.
        if (!hasSuffix
            && (path is "" or "/" || path.StartsWith("/row/", StringComparison.Ordinal) || path.StartsWith("/dich/", StringComparison.Ordinal)))
        {
            return null;
        }

        var siteName = dedicated.Name ?? host.Replace("www.", string.Empty, StringComparison.Ordinal);
        // Suffix matches are always reported as single items, never as playlists.
        return new ParsedLink(uri, !hasSuffix && IsPlaylistPath(host, path, uri.Query.ToLowerInvariant()), siteName);
    }

    /// <summary>
    /// Try to parse <paramref name="raw"/> as a <c>evtefen://</c> deep link and classify its
    /// inner <c>url=</c> payload.
    /// </summary>
    public static ParsedLink? ParseRedirect(string? raw)
    {
        if (ParseDeepLink(raw) is not { } uri)
        {
            return null;
        }
        var inner = GetQueryParameter(uri, "url");
        // The payload is unescaped once by GetQueryParameter before it is parsed here, so it must
        // be a complete absolute http(s) address after that single unescape.
        if (inner is null
            || inner.Length > MaxUrlLength
            || !Uri.TryCreate(inner, UriKind.Absolute, out var mediaUri)
            || (mediaUri.Scheme != Uri.UriSchemeHttp && mediaUri.Scheme != Uri.UriSchemeHttps)
            || !string.IsNullOrEmpty(mediaUri.UserInfo)
            || string.IsNullOrEmpty(mediaUri.Host))
        {
            return null;
        }
        // Unlike ParseLink, this classifies any http(s) host, known or not, and never returns null
        // from here.
        return MatchMedia(mediaUri);
    }

    /// <summary>
    /// Recognise <paramref name="raw"/> as media, also accepting a bare hostname typed without a
    /// scheme.
    /// </summary>
    public static ParsedLink? ParseWithDefaultScheme(string? raw)
    {
        var trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Length > MaxUrlLength || trimmed.Any(char.IsWhiteSpace))
        {
            return null;
        }
        // When HostRegex does not match, the input is taken as a bare host and https is assumed. A
        // scheme is therefore never guessed as plain http.
        if (!HostRegex.IsMatch(trimmed))
        {
            trimmed = "https://" + trimmed;
        }

        // Requiring a dot in the host rejects single-word inputs that gained a scheme above.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !uri.Host.Contains('.', StringComparison.Ordinal)
            || uri.IsLoopback)
        {
            return null;
        }

        return MatchMedia(uri);
    }

    /// <summary>
    /// This always produces a result. Callers do their own scheme, host and user-info checks first.
    /// </summary>
    private static ParsedLink MatchMedia(Uri uri)
    {
        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.ToLowerInvariant();
        var dedicated = KnownHosts.FirstOrDefault(e => host == e.Host || host.EndsWith("." + e.Host, StringComparison.Ordinal));
        var hasSuffix = PathSuffixes.Any(s => path.EndsWith(s, StringComparison.Ordinal));
        var siteName = dedicated.Name ?? (host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host);
        return new ParsedLink(uri, !hasSuffix && IsPlaylistPath(host, path, uri.Query.ToLowerInvariant()), siteName);
    }

    /// <summary>
    /// The kind value carried in a <c>evtefen://</c> deep link's query, when it is one of the
    /// recognised kinds; otherwise null.
    /// </summary>
    public static string? GetKindFromUrl(string? raw)
    {
        if (ParseDeepLink(raw) is not { } uri)
        {
            return null;
        }
        var kind = GetQueryParameter(uri, StringTable.aEY())?.Trim().ToLowerInvariant();
        // Only the two recognised kinds pass; any other value, including an empty one, gives null.
        return kind is not null && (kind == StringTable.aEy() || kind == StringTable.PK()) ? kind : null;
    }

    /// <summary>Whether <paramref name="uri"/> looks like a playlist address.</summary>
    public static bool IsRecognized(Uri uri)
        => IsPlaylistPath(uri.Host.ToLowerInvariant(), uri.AbsolutePath.ToLowerInvariant(), uri.Query.ToLowerInvariant());

    /// <summary>
    /// Parse <paramref name="raw"/> as an absolute URI with the <c>evtefen</c> scheme.
    /// </summary>
    private static Uri? ParseDeepLink(string? raw)
    {
        // Deep links get a larger length cap than plain URLs because the whole media URL rides
        // inside them percent-encoded, which lengthens it.
        var trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed)
            || trimmed.Length > MaxDeepLinkLength
            || !Uri.TryCreate(trimmed, UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, EvtefenSite, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return uri;
    }

    /// <summary>
    /// Build the <c>evtefen://audio?url=…</c> deep link for <paramref name="target"/>.
    /// </summary>
    public static string ToEncodedLink(Uri target)
        => $"{EvtefenSite}://{AudioSegment}?url={Uri.EscapeDataString(target.AbsoluteUri)}";

    /// <summary>
    /// A display-ready URL: <c>host/path?query</c> with no scheme, <c>www.</c> prefix or trailing
    /// slash, truncated with an ellipsis so the line stays scannable.
    /// </summary>
    public static string ToShortLabel(Uri uri, int maxLength = 72)
    {
        var host = uri.Host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? uri.Host[4..] : uri.Host;
        var path = uri.AbsolutePath.TrimEnd('/');
        // Only short queries are kept; longer ones are dropped so the path stays visible.
        var query = uri.Query.Length is > 0 and <= 40 ? uri.Query : string.Empty;
        var text = host + path + query;
        // The cut keeps maxLength minus one characters plus the ellipsis, so the result is exactly
        // maxLength long. For example, an 80-character text with the default 72 becomes 71
        // characters and "…". maxLength must be at least 1 for the slice to be valid.
        return text.Length <= maxLength ? text : text[..(maxLength - 1)] + "\u2026";
    }

    /// <summary>
    /// The first value of query parameter <paramref name="name"/> in <paramref name="uri"/>'s
    /// query string, unescaped; null when absent.
    /// </summary>
    private static string? GetQueryParameter(Uri uri, string name)
    {
        // The first pair with a matching name wins, so repeated parameters after it are ignored.
        foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = pair.IndexOf('=');
            // Pairs with no '=' or an empty name are skipped, so a bare "url" flag never yields a
            // value.
            if (separator <= 0
                || !string.Equals(pair[..separator], name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // '+' is turned into a space before unescaping, so a literal plus must arrive as %2B
            // to survive.
            return Uri.UnescapeDataString(pair[(separator + 1)..].Replace('+', ' '));
        }
        return null;
    }

    private static bool IsPlaylistPath(string host, string path, string query)
    {
        // Any host containing "youtu" takes this branch, which covers both the long and short host
        // forms.
        if (host.Contains("youtu", StringComparison.Ordinal) || host == "go.youtube.com")
        {
            // For this family, /playlist paths and the go.youtube.com host always report false.
            if (path.StartsWith("/playlist", StringComparison.Ordinal) || host == "go.youtube.com")
            {
                return false;
            }
            return query.Contains("list=", StringComparison.Ordinal)
                || path.StartsWith("/watch", StringComparison.Ordinal)
                || path.StartsWith("/live", StringComparison.Ordinal)
                || path.StartsWith("/shorts/", StringComparison.Ordinal)
                || path.StartsWith("/v/", StringComparison.Ordinal)
                || path.StartsWith("/embed/", StringComparison.Ordinal);
        }

        // Outside that family, a list= query or a path containing "playlist" or "select-season" is
        // enough.
        return path.Contains("playlist", StringComparison.Ordinal)
            || path.Contains("select-season", StringComparison.Ordinal)
            || query.Contains("list=", StringComparison.Ordinal);
    }
}
