namespace EvteFen.Core.Models;

/// <summary>
/// Represents a media stream URL detected from a page, including optional HTTP metadata used for download.
/// </summary>
/// <param name="StreamUrl">Direct media or adaptive stream URL.</param>
/// <param name="StreamType">Logical stream type such as HLS or DASH.</param>
/// <param name="ContentLengthBytes">Optional Content-Length from the detector probe.</param>
/// <param name="Referer">Optional top-level page URL used as Referer for media requests.</param>
/// <param name="CookieHeader">Optional Cookie header for authenticated CDN playlist hosts.</param>
/// <param name="UserAgent">Optional User-Agent forwarded from the detecting browser profile.</param>
public sealed record DetectedStreamCandidate(
    string StreamUrl,
    string StreamType,
    long? ContentLengthBytes = null,
    string? Referer = null,
    string? CookieHeader = null,
    string? UserAgent = null,
    int? VideoWidth = null,
    int? VideoHeight = null,
    int? VideoBitrateKbps = null,
    string? QualityLabel = null,
    bool IsYoutubeStream = false,
    string? YoutubeVideoId = null,
    int? YoutubeVideoItag = null,
    int? YoutubeAudioItag = null,
    string? YoutubeFormatSelector = null,
    string? YtDlpFormatSelector = null,
    string? AudioStreamUrl = null,
    string? ThumbnailUrl = null,
    TimeSpan? EstimatedDuration = null,
    string? MediaType = null,
    bool IsExtractorFallback = false,
    StreamLifecycleKind Lifecycle = StreamLifecycleKind.Unknown,
    bool HasSubtitles = false,
    bool IsAudioOnly = false,
    int? AudioBitrateKbps = null,
    string? AudioCodec = null,
    string? LiveStreamUrl = null,
    IReadOnlyList<string>? SiteSubtitleLanguages = null,
    IReadOnlyList<string>? AutoCaptionLanguages = null,
    string? SpokenLanguageHint = null,
    StreamPlaylistLayout? Playlist = null);
