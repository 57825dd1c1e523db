/*
 * Recognizes links whose host is one of a fixed set of site names and whose path is exactly one
 * segment that is not a reserved word; both lookups are static case-insensitive sets.
 */
namespace Playlists;

/// <summary>识别已知站点及其单段路径的主页。</summary>
public static class RootLinkMatcher
{
    /// <summary>判断 <paramref name="site"/> 去除首尾空白后是否是已知站点（完全匹配，不区分大小写）。</summary>
    public static bool IsKnownSite(string? site) => string.IsNullOrWhiteSpace(site) is false && KnownSites.Contains(site.Trim());

    /// <summary>判断 <paramref name="uri"/> 是否是已知站点上的主页：
    /// 路径只能是一段，且不是保留词。</summary>
    public static bool IsRootPage(Uri? uri)
    {
        // Relative URIs are rejected before Host is read, and the host must equal a set entry as a
        // whole, so a subdomain of an entry does not match.
        if (uri is null || uri.IsAbsoluteUri is false || KnownSites.Contains(uri.Host) is false) return false;

        // Empty entries are dropped, so "/name" and "/name/" both give one segment, while "/"
        // gives none and returns false.
        string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length is 1 && ReservedPaths.Contains(segments[0]) is false;
    }

    private static readonly HashSet<string> KnownSites = new(StringComparer.OrdinalIgnoreCase)
    {
        "EvteFen",
        "sample_streamer_a",
        "sample_streamer_b",
        "discord",
        "sample_streamer_c",
        "sample_streamer_d",
        "named_without_avatar",
        "named_with_avatar",
    };

    /// <summary>首段路径里的保留词，不算主页。</summary>
    private static readonly HashSet<string> ReservedPaths = new(StringComparer.OrdinalIgnoreCase)
    {
        "random", "search", "channels", "games", "preferences", "home", "shortcut", "clipViewer", "fullVersion", "login", "register", "logout", "selfServiceWindow", "--background", "suspendWindow",
        "twitch.tv", "clips.twitch.tv", "kick.com", "tiktok.com", "m.tiktok.com",
    };
}
