namespace EvteFen.Core.Models;
/// <summary>
/// Pure, platform-independent rules used to pick the "faithful" stream that begins
/// at the very start of a video and to reject advertisement / preview noise.
/// </summary>
public sealed record StreamDetectionRules(
    bool SkipAdvertisementStreams,
    long MinimumContentLengthBytes,
    IReadOnlyList<string> AdHostKeywords,
    IReadOnlyList<string> AdPathKeywords,
    // Audio renditions are much smaller than video, so they cannot share the video floor.
    long MinimumAudioContentLengthBytes = 163_840)
{
    /// <summary>
    /// Keywords are plain substrings, so short ones such as "vast" or "/ad/" can match unrelated
    /// hosts or paths as well.
    /// </summary>
    public static StreamDetectionRules Default { get; } = new(
        SkipAdvertisementStreams: true,
        MinimumContentLengthBytes: 512 * 1024,
        AdHostKeywords:
        [
            "doubleclick", "googlesyndication", "googleads", "adservice", "ad-delivery",
            "adproxy", "adnxs", "taboola", "outbrain", "zedo", "pubmatic"
        ],
        AdPathKeywords:
        [
            "/ads/", "/ad/", "/ad_video", "_ad_video", "-ad_video", "=ad_video", "/trailer/", "/preview/", "_preview.", "/preview.", "heat-preview", "/gifs/", "preroll", "midroll",
            "vast", "ad_break", "adsegment", "advert", "adformat", "adunit", "adsid"
        ]);
}
/// <summary>A single HLS variant entry taken from an HLS master playlist.</summary>
public sealed record StreamPlaylistVariant(string Url, int? Height, bool IsAudio = false);
