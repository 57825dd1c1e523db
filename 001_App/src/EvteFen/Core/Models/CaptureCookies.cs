using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace EvteFen.Core.Models;

/// <summary>
/// The captured <c>Cookie</c> values of a download and the forms they are handed on in; a cookie
/// is sent only to a host its <c>Domain</c> covers, and a secure cookie only over a secure scheme.
/// </summary>
public static class CaptureCookies
{
    /// <summary>
    /// The first line of a Netscape format cookie file.
    /// </summary>
    private const string NetscapeFileHeader = "# Netscape HTTP Cookie File\n";

    /// <summary>
    /// The cookies of a download, from the cookies of the <c>Stream</c>, the cookies of the page and
    /// the <c>Cookie</c> header observed in the <c>Stream</c>'s traffic, in that order; the first
    /// usable value of a name is kept and a later one of the same name is ignored.
    /// </summary>
    public static CaptureCookieSet Combine(
        Uri streamUri,
        IReadOnlyList<BrowserCookie> streamCookies,
        Uri pageUri,
        IReadOnlyList<BrowserCookie> pageCookies,
        string observedHeader)
    {
        var streamHost = NormalizeHost(streamUri.Host);
        // With no page address the page cookies fall back to the stream host.
        var pageHost = pageUri is null ? streamHost : NormalizeHost(pageUri.Host);

        var names = new List<string>();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var domains = new Dictionary<string, string>(StringComparer.Ordinal);
        var secure = new List<string>();

        void AddCookie(string name, string value, string domain, bool secureOnly)
        {
            // TryAdd makes the first usable value of a name win, which gives stream cookies
            // precedence over page cookies and both over the observed header; a later duplicate
            // leaves the kept name's domain and secure flag untouched.
            if (!IsUsable(name, value) || domain.Length == 0 || !values.TryAdd(name, value))
            {
                return;
            }

            names.Add(name);
            domains[name] = domain;
            if (secureOnly)
            {
                secure.Add(name);
            }
        }

        string FormatPair(string name) => name + "=" + values[name];

        foreach (var cookie in streamCookies ?? [])
        {
            var domain = NormalizeDomain(cookie.Domain);
            // A stream cookie without a domain is scoped to the stream host rather than discarded.
            AddCookie(cookie.Name, cookie.Value, domain is { Length: > 0 } ? domain : streamHost, cookie.Secure);
        }

        foreach (var cookie in pageCookies ?? [])
        {
            AddCookie(cookie.Name, cookie.Value, ResolvePageCookieDomain(cookie.Domain, pageHost), cookie.Secure);
        }

        foreach (var (name, value) in ParsePairs(observedHeader))
        {
            // Header cookies carry no attributes, so they are scoped to the stream host and never
            // marked secure.
            AddCookie(name, value, streamHost, secureOnly: false);
        }

        if (names.Count == 0)
        {
            return CaptureCookieSet.None;
        }

        var header = string.Join("; ", names.Select(FormatPair));
        // The header keeps the order names were first added; the secure list is null rather than
        // empty when no cookie is secure.
        return new CaptureCookieSet(header, domains, secure.Count == 0 ? null : secure);
    }

    /// <summary>
    /// Every captured cookie that <paramref name="target"/> would be sent, as a <c>Cookie</c>
    /// header, or <see langword="null"/>.
    /// </summary>
    public static string? HeaderFor(CaptureCookieSet cookies, Uri target)
        => BuildHeader(ParsePairs(cookies.Header), name => LookUpDomain(cookies.Domains, name), IsSecureName(cookies.Secure), target);

    /// <summary>
    /// Every captured cookie that <paramref name="target"/> would be sent, as a <c>Cookie</c>
    /// header, or <see langword="null"/>.
    /// </summary>
    public static string? HeaderFor(CaptureRequest request, Uri target)
        => BuildHeader(ParsePairs(request.CookieHeader), name => ResolveDomain(request, name),
            IsSecureName(request.SecureCookies), target);

    /// <summary>
    /// The <c>Domain</c> a named cookie is scoped to; the host of the <c>Stream</c> when the request
    /// records none for it.
    /// </summary>
    public static string ResolveDomain(CaptureRequest request, string name)
        => LookUpDomain(request.CookieDomains, name) ?? NormalizeHost(request.StreamUri.Host);

    /// <summary>
    /// Records a <c>Domain</c> for every cookie of the header, resolving the ones the request has
    /// none for; the request itself when every cookie already has one.
    /// </summary>
    public static CaptureRequest PinDomains(CaptureRequest request)
    {
        var pairs = ParsePairs(request.CookieHeader);
        // Nothing is rebuilt when there are no pairs or every name already has a domain, so the
        // same instance is returned.
        if (pairs.Count == 0 || pairs.All(pair => request.CookieDomains?.ContainsKey(pair.Name) == true))
        {
            return request;
        }

        // The new map holds only the header's names; domains recorded for names not in the header
        // are not carried over.
        var domains = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, _) in pairs)
        {
            domains[name] = ResolveDomain(request, name);
        }

        return request with { CookieDomains = domains };
    }

    /// <summary>
    /// The cookies of <paramref name="request"/> for <c>Ffmpeg</c>: newline separated
    /// <c>Set-Cookie</c> elements, each with its path and <c>Domain</c>, and <c>secure</c> when its
    /// cookie is; a secure cookie is left out when <paramref name="inputUri"/> is not secure.
    /// </summary>
    public static string? BuildFfmpegCookies(CaptureRequest request, Uri inputUri)
    {
        var pairs = ParsePairs(request.CookieHeader);
        if (pairs.Count == 0)
        {
            return null;
        }

        var host = NormalizeHost(inputUri.Host);
        var port = inputUri.IsDefaultPort ? string.Empty : ":" + inputUri.Port.ToString(CultureInfo.InvariantCulture);
        var secure = IsSecureScheme(inputUri);
        var isSecure = IsSecureName(request.SecureCookies);
        var builder = new StringBuilder();
        foreach (var (name, value) in pairs)
        {
            // A secure cookie is dropped over http, so the input would never carry it in clear;
            // with every pair dropped the result is null, not an empty string.
            if (isSecure(name) && !secure)
            {
                continue;
            }

            var domain = ResolveDomain(request, name);
            // A cookie scoped exactly to the host gets a bare domain; any other domain gets a
            // leading dot so the tool treats it as covering subdomains, e.g. "example.com" for
            // "cdn.example.com" becomes ".example.com".
            var scope = string.Equals(domain, host, StringComparison.Ordinal) ? domain : "." + domain;
            // The port is appended only when the cookie's domain covers the input host, so a
            // non-default port such as ":8443" reaches only the cookies that apply to that host.
            if (DomainCovers(domain, host))
            {
                scope += port;
            }

            if (builder.Length > 0)
            {
                builder.Append('\n');
            }

            builder.Append(name).Append('=').Append(value).Append("; path=/; domain=").Append(scope);
            if (isSecure(name))
            {
                builder.Append("; secure");
            }
        }

        return builder.Length == 0 ? null : builder.ToString();
    }

    /// <summary>
    /// A Netscape format cookie file of the cookies <paramref name="request"/> carries, or
    /// <see langword="null"/> when it carries none.
    /// </summary>
    public static string? BuildNetscapeCookieFile(CaptureRequest request)
    {
        var pairs = ParsePairs(request.CookieHeader);
        if (pairs.Count == 0)
        {
            return null;
        }

        var isSecure = IsSecureName(request.SecureCookies);
        var record = new StringBuilder(NetscapeFileHeader);
        foreach (var (name, value) in pairs)
        {
            // Brackets are stripped from an IPv6 host, since the file's domain column holds the
            // bare address.
            var domain = ResolveDomain(request, name).Trim('[', ']');
            // Every entry is marked as covering subdomains, with path "/" and expiry 0.
            record.Append('.').Append(domain).Append("\tTRUE\t/\t")
                .Append(isSecure(name) ? "TRUE" : "FALSE").Append("\t0\t")
                .Append(name).Append('\t').Append(value).Append('\n');
        }

        return record.ToString();
    }

    /// <summary>
    /// Whether a cookie scoped to <paramref name="domain"/> is sent to <paramref name="host"/>, under
    /// the rules of <c>RFC 6265</c>: an <c>IP</c> address is a <c>Host</c> only, and a cookie of one
    /// is scoped to no other.
    /// </summary>
    public static bool DomainCovers(string domain, string host)
    {
        var scope = NormalizeDomain(domain);
        var target = NormalizeHost(host);

        // An empty scope or host covers nothing.
        return scope.Length != 0 && target.Length != 0 && (
            string.Equals(target, scope, StringComparison.Ordinal) ||
            (!IsIpAddress(target) && target.EndsWith("." + scope, StringComparison.Ordinal)));
    }

    /// <summary>
    /// The name and value pairs a header holds; a segment without a name, and an unusable pair, are
    /// left out.
    /// </summary>
    public static IReadOnlyList<(string Name, string Value)> ParsePairs(string? header)
    {
        if (string.IsNullOrWhiteSpace(header))
        {
            return [];
        }

        var pairs = new List<(string Name, string Value)>();
        foreach (var segment in header.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = segment.IndexOf('=');
            // A separator at index 0 means an empty name and -1 means no "=", so both segments are
            // skipped; a value may be empty.
            if (separator <= 0)
            {
                continue;
            }

            var name = segment[..separator].Trim();
            // Only the first "=" splits, so a value may itself contain "=".
            var value = segment[(separator + 1)..].Trim();
            if (IsUsable(name, value))
            {
                pairs.Add((name, value));
            }
        }

        return pairs;
    }

    private static string? BuildHeader(
        IReadOnlyList<(string Name, string Value)> pairs,
        Func<string, string?> domainOf,
        Func<string, bool> isSecure,
        Uri target)
    {
        var secure = IsSecureScheme(target);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var cookies = new List<string>();
        foreach (var (name, value) in pairs)
        {
            var domain = domainOf(name);
            // A name without a resolvable domain is never sent.
            if (domain is null || !DomainCovers(domain, target.Host))
            {
                continue;
            }

            if (!secure && isSecure(name))
            {
                continue;
            }

            // When the header repeats a name, only its first covering occurrence is sent.
            if (seen.Add(name))
            {
                cookies.Add(name + "=" + value);
            }
        }

        return cookies.Count == 0 ? null : string.Join("; ", cookies);
    }

    private static Func<string, bool> IsSecureName(IReadOnlyCollection<string>? secure)
        => secure is { Count: > 0 } ? name => secure.Contains(name) : _ => false;

    /// <summary>
    /// Only https and wss count as secure; any other scheme withholds secure cookies.
    /// </summary>
    private static bool IsSecureScheme(Uri target) => target.Scheme is "https" or "wss";

    private static string? LookUpDomain(IReadOnlyDictionary<string, string>? domains, string name)
        => domains is not null && domains.TryGetValue(name, out var domain) &&
            NormalizeDomain(domain) is { Length: > 0 } normalized
                ? normalized
                : null;

    /// <summary>
    /// The <c>Domain</c> of a cookie the page answered with: a <c>Domain</c> with a leading dot is
    /// kept as it is normalised; otherwise the cookie's own <c>Domain</c>, or the page's host when it
    /// has none, without a leading <c>www.</c> label when further labels follow.
    /// </summary>
    private static string ResolvePageCookieDomain(string browserDomain, string pageHost)
    {
        if (!string.IsNullOrWhiteSpace(browserDomain) && browserDomain.TrimStart().StartsWith('.'))
        {
            return NormalizeDomain(browserDomain);
        }

        var domain = NormalizeDomain(browserDomain) is { Length: > 0 } normalized
            ? normalized
            : pageHost;

        return domain.StartsWith("www.", StringComparison.Ordinal) && domain.IndexOf('.', 4) > 0
            ? domain[4..]
            : domain;
    }

    /// <summary>
    /// Names exclude separators and whitespace, and values exclude control breaks and ";", so no
    /// pair can split or inject a header or file line.
    /// </summary>
    private static bool IsUsable(string name, string value)
        => name.Length > 0 && name.IndexOfAny(['\t', '\r', '\n', ';', '=', ' ']) < 0 &&
            value.IndexOfAny(['\t', '\r', '\n', ';']) < 0;

    /// <summary>
    /// Leading and trailing dots are removed and case is folded, so ".Example.COM." compares as
    /// "example.com".
    /// </summary>
    private static string NormalizeDomain(string domain)
        => string.IsNullOrWhiteSpace(domain) ? string.Empty : domain.Trim().TrimStart('.').TrimEnd('.').ToLowerInvariant();

    private static string NormalizeHost(string host) => host.Trim().TrimEnd('.').ToLowerInvariant();

    private static bool IsIpAddress(string host) => IPAddress.TryParse(host.Trim('[', ']'), out _);
}
