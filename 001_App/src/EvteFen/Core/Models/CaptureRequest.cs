namespace EvteFen.Core.Models;

/// <summary>
/// User intent for one download; <see cref="ExpectedContentLengthBytes"/> enables early stall detection.
/// <see cref="CookieDomains"/> maps each cookie name to its domain (browser export path) so cookies can
/// be scoped to the media host. <see cref="SecureCookies"/> names cookies that must only be sent over
/// HTTPS. <see cref="ExtraHeaders"/> is every extra request header the originating site sent on the
/// manifest request, passed to ffmpeg via its repeatable <c>-headers</c> option so protected CDNs that
/// key on headers other than the cookie, user agent, and referer still authorize the media.
/// </summary>
public sealed record CaptureRequest(
    Uri StreamUri,
    string OutputFilePath,
    bool AudioOnly = false,
    string? PreferredAudioFormat = null,
    string? FfmpegPath = null,
    string? UserAgent = null,
    string? Referer = null,
    string? CookieHeader = null,
    TimeSpan? MaxDuration = null,
    long? ExpectedContentLengthBytes = null,
    int? MaxDownloadSpeedKbps = null,
    bool TryRemuxWithoutReencode = true,
    bool EnableSmartTranscodeFallback = true,
    string SmartTranscodeProfile = "medium",
    bool IsYoutubeStream = false,
    string? YoutubeVideoId = null,
    int? YoutubeVideoItag = null,
    int? YoutubeAudioItag = null,
    string? YoutubeFormatSelector = null,
    string? YtDlpFormatSelector = null,
    Uri? AudioStreamUri = null,
    bool DownloadSubtitles = false,
    string? SubtitleLanguages = null,
    TimeSpan? ClipStart = null,
    TimeSpan? ClipEnd = null,
    IReadOnlyDictionary<string, string>? ExtraHeaders = null,
    IReadOnlyDictionary<string, string>? CookieDomains = null,
    IReadOnlyCollection<string>? SecureCookies = null)
{
    /// <summary>
    /// Resolves the subtitle languages to actually request once a download's live video info is known.
    /// YouTube's normal subtitles and its automatic captions are two separate pools, and asking
    /// yt-dlp for a language it has in neither pool aborts the whole download no matter what else was
    /// requested - so given the pool the queue captured the URL from, this returns the configured
    /// <see cref="SubtitleLanguages"/> narrowed to what actually exists. Returning
    /// <see langword="null"/> while <see cref="DownloadSubtitles"/> is on means no configured
    /// language resolved, and the caller tells yt-dlp to skip subtitles for this download entirely.
    /// </summary>
    public Func<IReadOnlyList<string>, string?>? ResolveSubtitleLanguages { get; init; }

    /// <summary>
    /// Ask-time pause state for this download. Set before the capture and shared with every retry
    /// attempt of that same capture, because the pause question is only asked upon cancelling the
    /// first time - later retries inherit the answer. Null when no pause was requested, in which
    /// case the capture behaves exactly as it always did.
    /// </summary>
    public CapturePause? Pause { get; init; }
}
