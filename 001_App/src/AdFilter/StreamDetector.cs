/*
 * Decides whether a captured URL, with its Content-Type and optional length, is a playable stream,
 * and returns a result with a reason code for every outcome. Detect runs an ordered chain of
 * rejections (invalid URL, segment, denylisted extension, static media, nothing stream-like, too
 * small, advertisement). It builds a DetectedStreamCandidate only when all of them pass, and
 * TryDetect wraps it in bool-and-out form. Every check shares the static suffix arrays,
 * content-type arrays and two compiled regexes, and compares lowercased text. IsLikelyStream,
 * HasStreamExtension and IsAdUrl are lighter public checks over the same tables.
 */
namespace AdFilter;

using System.Text.RegularExpressions;
using EvteFen.Core;
using EvteFen.Core.Models;
using Playlists;

public static class StreamDetector
{
    /// <summary>
    /// Upper bound used by IsAdUrl: a known length above 2 * 1024 * 1024 = 2,097,152 bytes means
    /// the URL is never treated as ad media, whatever its path.
    /// </summary>
    private const long MaxAdContentLengthBytes = 2 * 1024 * 1024;

    public static bool TryDetect(string url, string contentType, long? contentLength, StreamDetectionRules rules, out DetectedStreamCandidate candidate)
    {
        StreamDetectionResult result = Detect(url, contentType, contentLength, rules);
        // Candidate is null whenever the result is a rejection, because Reject builds results with
        // no candidate.
        candidate = result.Candidate;
        return result.IsDetected;
    }

    public static StreamDetectionResult Detect(string url, string contentType, long? contentLength, StreamDetectionRules rules)
    {
        // Relative or malformed URLs stop here, before the rules are read, so a null rules
        // argument is never consulted for them.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            return Reject(StreamDetectionReasonCodes.InvalidUrl, "URL isn't a valid absolute URL.", contentType, contentLength);
        }

        // A null rules argument falls back to the defaults.
        StreamDetectionRules effectiveRules = rules ?? StreamDetectionRules.Default;
        // Only the lowercased path is tested for suffixes and markers, so the host and query
        // string never affect those checks in Detect.
        string path = uri.AbsolutePath.ToLowerInvariant();
        string? mediaType = NormalizeMediaType(contentType);
        // A manifest is recognised by path suffix or by a manifest content type; this flag later
        // exempts the URL from the size floor and drops its length from the candidate.
        bool isManifest = path.EndsWith(CommonMediaPathExtensions.HlsPlaylist, StringComparison.Ordinal) ||
                   path.EndsWith(CommonMediaPathExtensions.DashManifest, StringComparison.Ordinal) ||
                   (mediaType != null && ManifestContentTypes.Contains(mediaType));

        // Segment checks come first, so a segment is rejected even when its content type is video
        // or audio and would otherwise pass.
        if (IsSegment(path, mediaType))
        {
            return Reject(StreamDetectionReasonCodes.IsSegment, "URL is a stream segment.", mediaType, contentLength);
        }

        // Denylisted file types are rejected before any stream signal is weighed.
        if (DeniedExtensions.Any(path.EndsWith))
        {
            return Reject(StreamDetectionReasonCodes.Denied, "File extension denylisted.", mediaType, contentLength);
        }

        // A segment-style suffix alone isn't enough: if IsAdUrl also matches the path and the
        // length isn't known to exceed the 2 MiB bound, the URL is rejected as static media.
        bool hasSegmentSuffix = SegmentSuffixes.Any(path.EndsWith);
        if (hasSegmentSuffix && IsAdUrl(path, contentLength))
        {
            return Reject(StreamDetectionReasonCodes.Denied, "Looks like static media.", mediaType, contentLength);
        }

        bool hasStreamExtension = hasSegmentSuffix || ManifestExtensions.Any(path.EndsWith);
        // Any one of four signals lets the URL continue: manifest, stream extension, stream
        // content type, or the letters ad anywhere in the path.
        bool hasStreamMarker = path.Contains("ad", StringComparison.Ordinal);

        bool hasStreamContentType = mediaType != null && (mediaType.StartsWith("video/") || mediaType.StartsWith("audio/") || ManifestContentTypes.Contains(mediaType));
        if (!isManifest && !hasStreamExtension && !hasStreamContentType && !hasStreamMarker)
        {
            return Reject(StreamDetectionReasonCodes.NotAStream, "URL doesn't look like a stream.", mediaType, contentLength);
        }

        string kind = GetStreamKind(path, mediaType);
        bool isAudio = kind == StreamKindNames.Audio;
        // Audio takes the smaller of the two floors. Example: audio floor 100 and general floor
        // 500 give 100, so a 50-byte audio response is TooSmall while a 300-byte one passes; for
        // video the floor stays 500.
        long minimumLength = isAudio ? Math.Min(effectiveRules.MinimumAudioContentLengthBytes, effectiveRules.MinimumContentLengthBytes) : effectiveRules.MinimumContentLengthBytes;
        // The floor applies only to a known positive length and never to manifests; a zero floor,
        // a missing length or a zero length passes.
        if (minimumLength > 0 && contentLength.HasValue && contentLength.Value > 0 && contentLength.Value < minimumLength && !isManifest)
        {
            return Reject(
                StreamDetectionReasonCodes.TooSmall,
                $"Content is {contentLength}, but minimum is {minimumLength} bytes.",
                mediaType,
                contentLength);
        }

        // The ad check runs last among the rejections and only when the rules enable it; adReason
        // becomes the result's matched rule.
        if (effectiveRules.SkipAdvertisementStreams && IsAdvertisement(uri, mediaType, effectiveRules, out string? adReason))
        {
            return Reject(StreamDetectionReasonCodes.Ad, "URL looks like advertisement media.", mediaType, contentLength, adReason);
        }

        StreamLifecycleKind lifecycle = GetLifecycleKind(kind, contentLength);
        // Manifests are recorded with a null content length; other URLs keep the reported one.
        DetectedStreamCandidate candidate = new(
            url,
            kind,
            isManifest ? null : contentLength,
            MediaType: mediaType,
            Lifecycle: lifecycle,
            IsAudioOnly: isAudio);
        // The last argument is the matched rule, which only ad rejections fill.
        return new StreamDetectionResult(
            true,
            StreamDetectionReasonCodes.DetectedStream,
            "URL looks like a playable stream.",
            candidate,
            mediaType,
            contentLength,
            null);
    }

    /// <summary>
    /// Looser than Detect: it reads no rules and no length, and tests substrings across the whole
    /// lowercased URL, host and query included, rather than only path suffixes.
    /// </summary>
    public static bool IsLikelyStream(string url, string contentType)
    {
        // A null url becomes an empty string here and Uri.TryCreate fails on it, so only the
        // content type can make it a stream.
        string lowerUrl = url?.ToLowerInvariant() ?? string.Empty;
        string? mediaType = NormalizeMediaType(contentType);
        // Segments are excluded first, as in Detect.
        if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && IsSegment(uri.AbsolutePath.ToLowerInvariant(), mediaType))
        {
            return false;
        }

        if (mediaType != null && (mediaType.StartsWith("video/") || mediaType.StartsWith("audio/") || ManifestContentTypes.Contains(mediaType)))
        {
            return true;
        }

        // Any listed fragment anywhere in the URL matches; for example the two letters ad inside a
        // host or query word are enough to return true.
        return lowerUrl.Contains(CommonMediaPathExtensions.HlsPlaylist, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.DashManifest, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.SmoothStreaming, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.FLvPlaylist, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.HdsPlaylist, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.MpegTransportStream, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.RoutedMediaSegment, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.RoutedMediaSegment2, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.RoutedMediaSegment3, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.RoutedFragmentEntry, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.RoutedFragmentEntry3, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.RoutedLiveMediaSegment, StringComparison.Ordinal) ||
                lowerUrl.Contains(CommonMediaPathExtensions.RoutedLiveMediaSegment2, StringComparison.Ordinal) ||
                lowerUrl.Contains("/hls/", StringComparison.Ordinal) ||
                lowerUrl.Contains("/live/", StringComparison.Ordinal) ||
                lowerUrl.Contains("/media/", StringComparison.Ordinal) ||
                lowerUrl.Contains("ad", StringComparison.Ordinal) ||
                lowerUrl.Contains("/fragment/", StringComparison.Ordinal) ||
                lowerUrl.Contains(".vtt", StringComparison.Ordinal) ||
                lowerUrl.Contains(".srt", StringComparison.Ordinal) ||
                lowerUrl.Contains(".ttml", StringComparison.Ordinal) ||
                lowerUrl.Contains(".dfxp", StringComparison.Ordinal) ||
                lowerUrl.Contains(".xml", StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks run in the order host classification, host keywords, then path-and-query keywords;
    /// the first hit returns with a reason naming what matched, and reason is the empty string when
    /// nothing matches.
    /// </summary>
    private static bool IsAdvertisement(Uri uri, string? mediaType, StreamDetectionRules rules, out string? reason)
    {
        Resolution classification = UrlClassifier.Classify(uri);
        // Any classification other than Option0 counts as an advertisement host.
        if (classification != Resolution.Option0)
        {
            reason = $"host ({classification})";
            return true;
        }

        string host = uri.Host.ToLowerInvariant();
        foreach (string keyword in rules.AdHostKeywords)
        {
            if (ContainsKeyword(host, keyword))
            {
                reason = $"host contains keyword {keyword}";
                return true;
            }
        }

        // Path keywords are compared as given, without the trimming and lowercasing that
        // ContainsKeyword applies to host keywords, against the lowercased path and query.
        string pathAndQuery = (uri.AbsolutePath + uri.Query).ToLowerInvariant();
        foreach (string keyword in rules.AdPathKeywords)
        {
            if (pathAndQuery.Contains(keyword, StringComparison.Ordinal))
            {
                reason = $"path contains keyword {keyword}";
                return true;
            }
        }

        reason = string.Empty;
        return false;
    }

    /// <summary>
    /// Null or blank keywords never match; others are trimmed and lowercased, so a keyword of '
    /// AdServer ' matches a host containing adserver.
    /// </summary>
    private static bool ContainsKeyword(string text, string? keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return false;
        }

        string normalized = keyword.Trim().ToLowerInvariant();
        return text.Contains(normalized, StringComparison.Ordinal);
    }

    private static string GetStreamKind(string path, string? mediaType)
    {
        if (path.EndsWith(CommonMediaPathExtensions.HlsPlaylist) || mediaType == StreamContentTypes.VndAppleMpegUrl || mediaType == StreamContentTypes.XMpegUrl)
        {
            return StreamKindNames.Hls;
        }
        else if (path.EndsWith(CommonMediaPathExtensions.DashManifest) || mediaType == StreamContentTypes.DashXml)
        {
            return StreamKindNames.Dash;
        }
        else if (path.EndsWith(CommonMediaPathExtensions.SmoothStreaming) || mediaType?.StartsWith("video/") is true)
        {
            return StreamKindNames.Video;
        }
        else if (path.Contains("ad", StringComparison.Ordinal))
        {
            return StreamKindNames.Video;
        }
        else if (SegmentSuffixes.Any(path.EndsWith) || mediaType?.StartsWith("audio/") is true)
        {
            return StreamKindNames.Audio;
        }

        return StreamKindNames.Other;
    }

    /// <summary>
    /// Tests the end of the whole lowercased URL, so a query string after the extension prevents a
    /// match; null or empty input gives false.
    /// </summary>
    public static bool HasStreamExtension(string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return false;
        }

        string lowerUrl = url.ToLowerInvariant();
        return SegmentSuffixes.Any(lowerUrl.EndsWith) || ManifestExtensions.Any(lowerUrl.EndsWith);
    }

    /// <summary>
    /// A known length above the 2 MiB bound returns false at once, but a missing length doesn't;
    /// otherwise a marker substring, a media-style directory or a segment file name makes it true.
    /// </summary>
    public static bool IsAdUrl(string url, long? contentLength)
    {
        if (contentLength.HasValue && contentLength.Value > MaxAdContentLengthBytes)
        {
            return false;
        }

        string lowerUrl = url.ToLowerInvariant();
        // Example: /vod/hls_1/x matches the directory pattern through /hls_1/.
        if (AdPathMarkers.Any(marker => lowerUrl.Contains(marker, StringComparison.Ordinal)) || MediaDirectoryPattern.IsMatch(lowerUrl))
        {
            return true;
        }

        // Example: /a/seg-12.m4s and /a/chunk.m4a match; seg12.mp4 doesn't.
        return SegmentFilePattern.IsMatch(lowerUrl);
    }

    /// <summary>
    /// Only audio with a known positive length is Vod; video and every other kind stay Unknown.
    /// </summary>
    private static StreamLifecycleKind GetLifecycleKind(string kind, long? contentLength)
    {
        return kind switch
        {
            StreamKindNames.Video => StreamLifecycleKind.Unknown,
            StreamKindNames.Audio when contentLength is > 0 => StreamLifecycleKind.Vod,
            _ => StreamLifecycleKind.Unknown
        };
    }

    /// <summary>
    /// A segment is recognised by path suffix or by one of the segment content types.
    /// </summary>
    private static bool IsSegment(string path, string? mediaType)
    {
        return path.EndsWith(CommonMediaPathExtensions.StreamSegment, StringComparison.Ordinal) ||
               path.EndsWith(CommonMediaPathExtensions.WebVtt, StringComparison.Ordinal) ||
               (mediaType != null && SegmentContentTypes.Contains(mediaType));
    }

    /// <summary>
    /// Keeps the part before the first semicolon, trimmed and lowercased: 'Video/MP4; codecs=avc1'
    /// becomes 'video/mp4'. Null stays null, and an empty string stays empty rather than becoming
    /// null.
    /// </summary>
    private static string? NormalizeMediaType(string? contentType)
    {
        return contentType?.Split(';', 2)[0].Trim().ToLowerInvariant();
    }

    private static StreamDetectionResult Reject(string reasonCode, string message, string? mediaType, long? contentLength, string? matchedRule = null)
    {
        return new StreamDetectionResult(false, reasonCode, message, null, mediaType, contentLength, matchedRule);
    }

    /// <summary>
    /// Suffixes that mark a manifest or stream file; together with SegmentSuffixes they form the
    /// stream-extension signal.
    /// </summary>
    private static readonly string[] ManifestExtensions =
    {
        CommonMediaPathExtensions.HlsPlaylist,
        CommonMediaPathExtensions.DashManifest,
        CommonMediaPathExtensions.SmoothStreaming,
        CommonMediaPathExtensions.FLvPlaylist,
        CommonMediaPathExtensions.HdsPlaylist,
        CommonMediaPathExtensions.MpegTransportStream
    };

    /// <summary>
    /// Segment-style suffixes count as a stream extension, trigger the IsAdUrl static-media test in
    /// Detect, and can make GetStreamKind return Audio.
    /// </summary>
    private static readonly string[] SegmentSuffixes =
    {
        CommonMediaPathExtensions.RoutedMediaSegment,
        CommonMediaPathExtensions.RoutedMediaSegment2,
        CommonMediaPathExtensions.RoutedMediaSegment3,
        CommonMediaPathExtensions.RoutedFragmentEntry,
        CommonMediaPathExtensions.RoutedFragmentEntry2,
        CommonMediaPathExtensions.RoutedFragmentEntry3,
        CommonMediaPathExtensions.RoutedLiveMediaSegment,
        CommonMediaPathExtensions.RoutedLiveMediaSegment2,
        CommonMediaPathExtensions.Mp4SegmentVariant
    };

    /// <summary>
    /// Extensions that Detect rejects outright as Denied.
    /// </summary>
    private static readonly string[] DeniedExtensions = 
    {
        CommonMediaPathExtensions.WebM,
        CommonMediaPathExtensions.Audio,
        CommonMediaPathExtensions.StaticMp4
    };

    /// <summary>
    /// Substrings that IsAdUrl treats as ad media anywhere in the URL.
    /// </summary>
    private static readonly string[] AdPathMarkers =
    {
        CommonMediaPathExtensions.MpegTransportStream,
        CommonMediaPathExtensions.StaticMp4Variant1,
        CommonMediaPathExtensions.StaticMp4Variant2
    };

    /// <summary>
    /// Matches a directory whose name starts with one of these words, for example /manifest/ or
    /// /hd720/.
    /// </summary>
    private static readonly Regex MediaDirectoryPattern = new(
        "/(?:media|live|hls|hd|dash|vmap|manifest)[^/]*/",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches seg, chunk, fragment, part or frag, an optional dash or underscore, optional digits,
    /// then .m4a or .m4s.
    /// </summary>
    private static readonly Regex SegmentFilePattern = new (
        "(?:seg|chunk|fragment|part|frag)[-_]?(?:\\d+)?\\.m4[as]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Content types that mark a manifest; they are looked up against the normalized media type.
    /// </summary>
    private static readonly string[] 
        ManifestContentTypes = 
        { 
            StreamContentTypes.VndAppleMpegUrl, 
            StreamContentTypes.XMpegUrl, 
            StreamContentTypes.DashXml 
        };

    /// <summary>
    /// Content types that IsSegment treats as segments regardless of path.
    /// </summary>
    private static readonly string[] 
        SegmentContentTypes = 
        {
            StreamContentTypes.VideoMp4,
            StreamContentTypes.AudioMp4
        };
}
