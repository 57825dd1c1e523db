namespace Playlists;

/// <summary>
/// The JSON keys and tokens of a playback report, as the page-side script sends them (that script is
/// not part of this source). Constants, since some are case patterns.
/// </summary>
public static class PlaybackReportKeys
{
    public const string ProducerKey = "producer";
    public const string ProducerValue = PlaybackSnapshot.PlaybackMarker;
    public const string TopLevelKey = "topLevel";
    public const string UrlKey = "url";
    public const string SourceTypeKey = "source";
    public const string DurationKey = "duration";
    public const string CurrentTimeKey = "currentTime";
    public const string AdvancedSecondsKey = "advancedSeconds";
    public const string PausedKey = "paused";
    public const string EndedKey = "ended";
    public const string VideoWidthKey = "videoWidth";
    public const string VideoHeightKey = "videoHeight";
    public const string VisibleWidthKey = "visibleWidth";
    public const string VisibleHeightKey = "visibleHeight";
    public const string MutedKey = "muted";
    public const string LoopKey = "loop";
    public const string AdPhaseKey = "adPhase";
    public const string AdSourceKey = "adSource";
    public const string IsVideoKey = "isVideo";
    public const string MainCountKey = "mainCount";
    public const string ElementKeyKey = "elementKey";
    public const string SourceGenerationKey = "sourceGeneration";
    public const string EventKey = "event";
    public const string YouTubeKey = "youtube";
    public const string VideoIdKey = "videoId";
    public const string YouTubeIsLiveKey = "isLive";
    public const string YouTubeDurationKey = "duration";
    public const string SegmentsKey = "segments";
    public const string PrefixKey = "prefix";
    public const string OffsetKey = "offset";
    public const string SegmentStartsKey = "starts";

    // Source tokens, and the source keys of sources without an address.
    public const string NoSource = "none";
    public const string BlobUrl = "blob";
    public const string MediaSource = "mediasource";
    public const string UnknownSource = "unknown";
    public const string SourceUrl = "source-url";

    // The live duration token and the ad sources.
    public const string Live = "live";
    public const string AdSourceLinear = "linear";
    public const string AdSourcePrimetime = "primetime";
}
