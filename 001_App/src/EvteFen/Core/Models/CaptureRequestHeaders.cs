namespace EvteFen.Core.Models;

public static class CaptureRequestHeaders
{
    // Headers that must not be replayed through ffmpeg's "-headers" option: Cookie, Referer, and
    // User-Agent are carried by their own request fields; Range and If-Range are handled by the
    // capture itself; Host, Content-Length, and Content-Type describe the manifest request rather
    // than the media; the connection-management headers cannot be carried across a fresh ffmpeg
    // invocation; and Accept-Encoding could invite a compressed response ffmpeg does not decode.
    private static readonly HashSet<string> Reserved = new(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Cookie", "Referer", "User-Agent", "Range", "If-Range", "Content-Length", "Content-Type",
        "Connection", "Keep-Alive", "Proxy-Connection", "Transfer-Encoding", "Upgrade", "TE", "Trailer",
        "Accept-Encoding"
    };

    /// <summary>
    /// Blank names or values are dropped too, so a header captured with an empty value is never
    /// sent as "Name: ".
    /// </summary>
    public static bool IsReplayable(string name, string value) =>
        !string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(value) && !Reserved.Contains(name);

    public static IEnumerable<KeyValuePair<string, string>> EnumerateReplayable(CaptureRequest request)
    {
        // A request without captured headers yields an empty sequence rather than null, so callers
        // can iterate unconditionally.
        if (request.ExtraHeaders is null)
        {
            return [];
        }

        // Lazily filtered; the check runs each time the result is enumerated, against the
        // dictionary as it is then.
        return request.ExtraHeaders.Where(header => IsReplayable(header.Key, header.Value));
    }

}
