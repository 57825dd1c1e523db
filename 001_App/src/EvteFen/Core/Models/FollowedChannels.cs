using System.Text;
using System.Text.Json;
namespace EvteFen.Core.Models;
/// <summary>
/// Pure rules for detecting new uploads from a followed channel/playlist.
/// </summary>
public static class FollowedChannels
{
    /// <summary>Maximum number of remembered entry keys per followed channel.</summary>
    public const int SeenLimit = 3000;
    /// <summary>Normalizes an entry URL so the same video always yields the same key, whatever URL yt-dlp handed back this time.</summary>
    public static string EntryKey(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return string.Empty;
        // YouTube listings hand back watch URLs smuggling the real videoId in a fragment marker.
        var smuggle = url.IndexOf("#__youtubedl_smuggle=", StringComparison.Ordinal);
        // A smuggled id wins over everything after the marker; if it can't be read, the full URL,
        // fragment included, falls through to ordinary parsing.
        if (smuggle >= 0)
        {
            var id = TryReadSmuggledId(url[(smuggle + "#__youtubedl_smuggle=".Length)..]);
            if (id is not null)
                return $"id:{id}";
        }
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
            return url.Trim();
        var host = uri.Host.ToLowerInvariant();
        // EndsWith also matches hosts like "m.youtube.com" or "music.youtube.com", so every
        // YouTube subdomain shares the "yt:" key space.
        if (host.EndsWith("youtube.com", StringComparison.Ordinal) || host == "youtu.be")
        {
            // "youtu.be/ID", "/shorts/ID" and "watch?v=ID" all reduce to the same "yt:ID" key,
            // while the two prefixes keep YouTube ids apart from smuggled ones.
            var vId = host == "youtu.be"
                ? uri.AbsolutePath.Trim('/')
                : uri.AbsolutePath.StartsWith("/shorts/", StringComparison.OrdinalIgnoreCase)
                    ? uri.AbsolutePath["/shorts/".Length..].Trim('/')
                    : QueryValue(uri.Query, "v");
            if (!string.IsNullOrWhiteSpace(vId))
                return $"yt:{vId}";
        }
        var path = uri.AbsolutePath.TrimEnd('/');
        // The fragment is dropped and the host lowercased, but query order is kept, so "?a=1&b=2"
        // and "?b=2&a=1" give different keys.
        return $"{uri.Scheme}://{host}{(uri.IsDefaultPort ? string.Empty : ":" + uri.Port)}{path}{uri.Query}";
    }
    /// <summary>Indexes of the listing entries that are not remembered yet, first occurrence of each key only.</summary>
    public static IReadOnlyList<int> FindNew(IReadOnlyCollection<string> seenKeys, IReadOnlyList<string> listing)
    {
        // A caller's ISet is used as given, so its own comparer decides matches; any other
        // collection is copied with ordinal comparison.
        var seen = seenKeys as ISet<string> ?? new HashSet<string>(seenKeys, StringComparer.Ordinal);
        var added = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<int>();
        for (var i = 0; i < listing.Count; i++)
        {
            var key = EntryKey(listing[i]);
            // Empty keys are never reported, and "added" skips a second listing entry with the
            // same key, even if that key isn't in "seen".
            if (key.Length > 0 && !seen.Contains(key) && added.Add(key))
                result.Add(i);
        }
        return result;
    }
    /// <summary>Remembers keys, dropping the oldest ones once the limit is reached.</summary>
    public static void Remember(List<string> seen, IEnumerable<string> keys)
    {
        var present = new HashSet<string>(seen, StringComparer.Ordinal);
        foreach (var key in keys)
        {
            if (key.Length > 0 && present.Add(key))
                seen.Add(key);
        }
        // The list is treated as oldest-first: with 3000 kept and 5 new keys, the first 5 entries
        // are removed.
        if (seen.Count > SeenLimit)
            seen.RemoveRange(0, seen.Count - SeenLimit);
    }
    // yt-dlp appends tab/section suffixes to playlist titles: "Channel - Videos", "Channel - Shorts"…
    public static string CleanTitle(string title)
    {
        var trimmed = title.Trim();
        foreach (var suffix in new[] { " - Videos", " - Shorts", " - Live", " - Home", " - Streams", " - Podcasts" })
        {
            // Only one suffix is stripped, and a title made of just the suffix is kept whole
            // rather than emptied.
            if (trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) && trimmed.Length > suffix.Length)
                return trimmed[..^suffix.Length].Trim();
        }
        return trimmed;
    }
    /// <summary>Whether a channel is due for a check.</summary>
    public static bool IsDue(DateTimeOffset? lastChecked, DateTimeOffset now, TimeSpan interval)
        => !lastChecked.HasValue || now - lastChecked.Value >= interval || lastChecked.Value > now + TimeSpan.FromMinutes(5);

    private static string? TryReadSmuggledId(string encoded)
    {
        // '+' is turned into a space before unescaping, as in form encoding;
        // Uri.UnescapeDataString would leave it as is.
        var json = Uri.UnescapeDataString(encoded.Replace('+', ' '));
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty("force_videoid", out var id) && id.ValueKind == JsonValueKind.String
                ? id.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
    private static string? QueryValue(string query, string name)
    {
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var index = pair.IndexOf('=');
            if (index > 0 && string.Equals(pair[..index], name, StringComparison.Ordinal))
                return Uri.UnescapeDataString(pair[(index + 1)..]);
        }
        return null;
    }
}
