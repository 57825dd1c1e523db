/*
 * Sorts http(s) links into Resolution values by checking, in this order, excluded hosts, Twitch
 * markers in path plus query, known TikTok hosts, and TikTok path markers. The text and boolean
 * helpers all route through Classify. The host helpers normalize by trimming whitespace and a
 * trailing dot and lowercasing before they match. HasTrackingParams separately counts lowercase
 * query keys found in a key list.
 */
namespace Playlists;

/// <summary>
/// 按主机名与路径标记对链接分类，并识别带多个跟踪参数的链接。
/// </summary>
public static class UrlClassifier
{
    private static readonly string[] TiktokDomains =
    [
        "tiktok.com",
        "tiktokv.com",
    ];

    private static readonly string[] TiktokHostMarkers =
    [
        "tiktok",
    ];

    private static readonly string[] TiktokPathMarkers =
    [
        "@",
        "/v/",
        "/t/",
        "/api/",
        "/sound/",
        "/live/",
        "/tags/",
        "/embed/",
    ];

    private static readonly string[] TwitchMarkers =
    [
        "twitch.tv/",
        "clips.twitch.tv/",
    ];

    private static readonly string[] KeywordMarkers = [];

    private static readonly string[] ExcludedHosts = [];

    private static readonly string[] TrackingKeys = [];

    /// <summary>
    /// Exposed only through DetectionPathKeywords; Classify uses its own marker arrays instead.
    /// </summary>
    private static readonly IReadOnlyList<string> DetectionPaths =
    [
        "@",
        "/v/",
        "/api/",
        "/embed/",
        "twitch.tv/",
        "clips.twitch.tv/",
    ];

    private static readonly IReadOnlyList<string> DetectionHosts = [];

    public static IReadOnlyList<string> DetectionPathKeywords => DetectionPaths;

    public static IReadOnlyList<string> DetectionHostKeywords => DetectionHosts;

    /// <summary>查询串里有至少两个跟踪参数时为 true；排除的主机与无查询串的链接一律为 false。</summary>
    public static bool HasTrackingParams(Uri? uri)
    {
        // && binds tighter than ||, so the scheme test rejects anything that is neither http nor
        // https.
        if (uri is null || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps || IsExcludedHost(uri.Host) || uri.Query.Length == 0) return false;

        int count = 0;
        foreach (string key in GetQueryKeys(uri.Query))
        {
            // The count only rises on a listed key because && short-circuits, and repeated keys
            // count each time, so "a=1&a=2" with "a" listed returns true.
            if (TrackingKeys.Contains(key, StringComparer.Ordinal) && ++count >= 2) return true;
        }
        return false;
    }

    private static IEnumerable<string> GetQueryKeys(string query)
    {
        foreach (string part in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int index = part.IndexOf('=');
            // A part with no '=' is a key on its own; a part like "=3" (index 0) keeps the whole
            // text as its key.
            yield return (index > 0 ? part.Substring(0, index) : part).ToLowerInvariant();
        }
    }

    private static bool Contains(string text, IReadOnlyList<string> markers)
    {
        foreach (string marker in markers)
        {
            // Ordinal match, so callers lowercase the text first.
            if (text.Contains(marker, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// The leading dot makes "m.tiktok.com" match "tiktok.com" while "nottiktok.com" does not.
    /// </summary>
    private static bool HostMatches(string host, string domain) => host.Equals(domain, StringComparison.Ordinal) || host.EndsWith("." + domain, StringComparison.Ordinal);

    public static Resolution Classify(Uri? uri)
    {
        // 空值或非 http(s) 的地址不做分类
        if (uri is null || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return Resolution.Option0;
        
        string host = uri.Host.ToLowerInvariant();
        if (IsExcludedHost(host)) return Resolution.Option0;

        // Path and query are searched together, so a marker that appears only in the query, e.g.
        // "?u=twitch.tv/x", still counts.
        string surface = (uri.AbsolutePath + uri.Query).ToLowerInvariant();
        // Twitch markers win over the host check, so a TikTok host whose path contains
        // "twitch.tv/" yields Option3.
        if (Contains(surface, TwitchMarkers)) return Resolution.Option3;

        if (IsKnownHost(host)) return Resolution.Option1;

        if (Contains(surface, TiktokPathMarkers) is false) return Resolution.Option0;
        
        return Resolution.Option2;
    }

    public static Resolution ClassifyText(string? url)
    {
        // Relative or unparsable text yields Option0 without reaching Classify.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) is false) return Resolution.Option0;
        return Classify(uri);
    }

    public static bool IsDetected(Uri? uri) => Classify(uri) != Resolution.Option0;

    public static bool IsDetectedText(string? url) => ClassifyText(url) != Resolution.Option0;

    public static bool IsKeywordMatch(Uri? uri, string? keyword = null)
    {
        // An Option3 link counts as a keyword match whatever keyword is passed.
        if (Classify(uri) == Resolution.Option3) return true;
        if (string.IsNullOrWhiteSpace(keyword)) return false;
        return Contains(keyword.ToLowerInvariant(), KeywordMarkers);
    }

    public static bool IsDetectedLink(Uri? uri) => IsDetected(uri);

    public static bool IsKnownHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;

        string hostname = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (IsExcludedHost(hostname)) return false;

        foreach (string domain in TiktokDomains)
        {
            if (HostMatches(hostname, domain)) return true;
        }

        // Only the first label is tested, e.g. "tiktok.example.net" gives "tiktok" and matches.
        string label = hostname.Split('.', 2)[0];
        return TiktokHostMarkers.Contains(label, StringComparer.Ordinal);
    }

    public static bool IsExcludedHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;

        string hostname = host.Trim().TrimEnd('.').ToLowerInvariant();
        foreach (string domain in ExcludedHosts)
        {
            if (HostMatches(hostname, domain)) return true;
        }
        return false;
    }
}
