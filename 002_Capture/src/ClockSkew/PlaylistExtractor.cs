/*
 * Classifies input URLs as playlist-like and resolves a request URL to a canonical page URL by
 * running an external process through ProcessExecutor with yt-dlp style arguments.
 * ResolveRedirectAsync builds the argument list, starts the process and reads both output streams.
 * It then returns the first field of the first output line that is an absolute http or https URL.
 * A cancellation token kills the process tree through KillSafely. The remaining static helpers
 * parse format JSON, join relative stream asset paths to a playlist address, and keep only http(s)
 * URLs.
 */
using System.Diagnostics;
using System.Text.Json;

namespace ClockSkew;

public sealed class PlaylistExtractor
{
    private const int MaxEntries = 500;
    /// <summary>
    /// ASCII unit separator, a control character that does not appear in ordinary URLs, so
    /// splitting printed output on it is unambiguous.
    /// </summary>
    private const char FieldSeparator = '\x1F';
    private const char HlsVariantSeparator = '\x1E';

    /// <summary>
    /// Accepts only absolute http or https URLs. YouTube hosts need a playlist, watch, shorts, live
    /// or embed path, or a list= query. Other hosts need an .m3u8 or playlist path, or a list=
    /// query.
    /// </summary>
    public static bool IsSupportedUrl(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
            return false;

        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out var uri))
            return false;

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        var path = uri.AbsolutePath.ToLowerInvariant();
        var query = uri.Query.ToLowerInvariant();

        if (host.Contains("youtube.com", StringComparison.Ordinal) || host == "youtu.be")
        {
            return query.Contains("list=", StringComparison.Ordinal) ||
                   path.StartsWith("/playlist", StringComparison.Ordinal) ||
                   path.StartsWith("/watch", StringComparison.Ordinal) ||
                   path.StartsWith("/shorts/", StringComparison.Ordinal) ||
                   path.StartsWith("/live/", StringComparison.Ordinal) ||
                   path.StartsWith("/embed/", StringComparison.Ordinal);
        }

        return path.Contains(".m3u8", StringComparison.Ordinal) ||
               path.Contains("playlist", StringComparison.Ordinal) ||
               query.Contains("list=", StringComparison.Ordinal);
    }

    public async Task<Uri?> ResolveRedirectAsync(Uri requestUri, CancellationToken cancellationToken = default)
    {
        // The -f selector prefers mkv, then webm, then mp4, then falls back to best and worst.
        // --ignore-no-formats-error lets the print still happen when no format matches.
        var args = new List<string>
        {
            "--ignore-no-formats-error",
            "--yes-playlist",
            "-f",
            "best[ext=mkv]/best[ext=webm]/bestvideo[ext=mkv]+bestaudio[ext=mkv]/bestvideo[ext=webm]+bestaudio[ext=webm]/best[ext=mp4]/best/worst",
            "--print"
        };

        // The template prints the id, then the first available of webpage_url, original_url and
        // url, separated by FieldSeparator.
        args.Add($"%(id)s{FieldSeparator}%(webpage_url,original_url,url)s");
        args.Add(requestUri.AbsoluteUri);

        try
        {
            // A failed start yields null, the same result as an unresolved URL.
            if (!ProcessExecutor.TryStart(
                    args.ToArray(),
                    out var process,
                    out _,
                    out _) ||
                process is null)
            {
                return null;
            }

            string output;
            try
            {
                // On cancellation the whole process tree is killed, so the pending reads and the
                // wait below end instead of hanging.
                using var cancellationRegistration = cancellationToken.Register(() => KillSafely(process));

                // Read both streams concurrently to prevent pipe buffer deadlock
                var stdErrTask = process.StandardError.ReadToEndAsync(cancellationToken);
                output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
                await process.WaitForExitAsync(cancellationToken);
                _ = await stdErrTask;
            }
            finally
            {
                process.Dispose();
            }

            var firstLine = output.Split('\n').FirstOrDefault(l => !string.IsNullOrWhiteSpace(l)) ?? string.Empty;
            foreach (var part in firstLine.Split(FieldSeparator))
            {
                var candidateUrl = NormalizeUrl(part);
                if (candidateUrl != null &&
                    Uri.TryCreate(candidateUrl, UriKind.Absolute, out var resolved) &&
                    (resolved.Scheme == Uri.UriSchemeHttp || resolved.Scheme == Uri.UriSchemeHttps))
                {
                    return resolved;
                }
            }

            return null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates to the caller, while every other exception becomes null.
            throw;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Picks a usable media URL from yt-dlp <c>formats</c> metadata (JSON array root).
    /// </summary>
    private static string? PickBestFormatUrl(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json, default);

            if (document.RootElement.ValueKind != JsonValueKind.Array)
                return null;

            string? mkvMatch = null;
            string? firstFormat = null;

            // Entries without an http(s) url are skipped. The first entry whose ext contains mkv
            // is returned at once. Failing that, the first entry with equal integer width and
            // height is kept. Otherwise the last valid entry is used, because firstFormat is
            // overwritten on each pass.
            foreach (var element in document.RootElement.EnumerateArray())
            {
                if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("url", out var urlProp))
                    continue;

                var raw = urlProp.GetString();
                if (HttpUrl(raw) is not { } normalized)
                    continue;

                if (element.TryGetProperty("ext", out var extProp))
                {
                    var ext = extProp.GetString();
                    if (ext != null && ext.Contains("mkv", StringComparison.OrdinalIgnoreCase))
                        return normalized;
                }

                if (mkvMatch == null &&
                    element.TryGetProperty("width", out var wProp) &&
                    element.TryGetProperty("height", out var hProp) &&
                    wProp.ValueKind == JsonValueKind.Number &&
                    hProp.ValueKind == JsonValueKind.Number &&
                    wProp.TryGetInt32(out var w) &&
                    hProp.TryGetInt32(out var h) &&
                    w == h)
                {
                    mkvMatch = normalized;
                }

                firstFormat = normalized;
            }

            return mkvMatch ?? firstFormat;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? HttpUrl(string? raw)
    {
        // Returns the canonical absolute form, so null, relative or non-http(s) input gives null.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var abs))
            return null;
        if (abs.Scheme != Uri.UriSchemeHttps && abs.Scheme != Uri.UriSchemeHttp)
            return null;
        return abs.AbsoluteUri;
    }

    private static string? ResolveStreamAssetUrl(string? relative, string? includedStreamsValue, Uri playlistUri)
    {
        if (!string.IsNullOrWhiteSpace(relative))
        {
            if (Uri.TryCreate(relative, UriKind.Absolute, out var absolute))
            {
                return absolute.AbsoluteUri;
            }

            if (playlistUri.Host.Contains("youtube.com", StringComparison.OrdinalIgnoreCase))
            {
                return "https://www.youtube.com" + relative;
            }

            if (Uri.TryCreate(playlistUri, relative, out var combined))
            {
                return combined.AbsoluteUri;
            }
        }

        // includedStreamsValue is used only when relative produced nothing and the playlist host
        // is YouTube.
        if (!string.IsNullOrWhiteSpace(includedStreamsValue) &&
            playlistUri.Host.Contains("youtube.com", StringComparison.OrdinalIgnoreCase))
        {
            return "https://www.youtube.com" + includedStreamsValue;
        }

        return null;
    }

    private static string? NormalizeUrl(string value)
    {
        // Empty text and the literal NA, which yt-dlp prints for a missing field, both become
        // null.
        var normalized = value.Trim();
        if (normalized.Length == 0 ||
            normalized == "NA")
        {
            return null;
        }

        return normalized;
    }

    private static void KillSafely(Process process)
    {
        // Exceptions are swallowed because the process may exit or be disposed between the
        // HasExited check and Kill.
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch
        {
            // ignored
        }
    }
}
