namespace AdFilter;

/// <summary>The path endings and markers that <see cref="StreamDetector"/> tests lower-cased paths against.</summary>
public static class CommonMediaPathExtensions
{
    // Manifests and stream containers.
    public const string HlsPlaylist = ".m3u8";
    public const string DashManifest = ".mpd";
    public const string SmoothStreaming = ".ism";
    public const string FLvPlaylist = ".flv";
    public const string HdsPlaylist = ".f4m";
    public const string MpegTransportStream = ".ts";

    // Media segments, which are never streams of their own.
    public const string StreamSegment = ".m4s";
    public const string WebVtt = ".vtt";

    // Segment-style audio file endings.
    public const string RoutedMediaSegment = ".m4a";
    public const string RoutedMediaSegment2 = ".aac";
    public const string RoutedMediaSegment3 = ".opus";
    public const string RoutedFragmentEntry = ".ogg";
    public const string RoutedFragmentEntry2 = ".oga";
    public const string RoutedFragmentEntry3 = ".weba";
    public const string RoutedLiveMediaSegment = ".flac";
    public const string RoutedLiveMediaSegment2 = ".mka";
    public const string Mp4SegmentVariant = ".m4b";

    // Static media files.
    public const string WebM = ".webm";
    public const string Audio = ".mp3";
    public const string StaticMp4 = ".mp4";
    public const string StaticMp4Variant1 = ".m4v";
    public const string StaticMp4Variant2 = ".3gp";
}

/// <summary>The stream kinds that <see cref="StreamDetector"/> reports.</summary>
public static class StreamKindNames
{
    public const string Hls = "hls";
    public const string Dash = "dash";
    public const string Video = "video";
    public const string Audio = "audio";
    public const string Other = "other";
}

/// <summary>The media types of manifests and segments.</summary>
public static class StreamContentTypes
{
    public const string VndAppleMpegUrl = "application/vnd.apple.mpegurl";
    public const string XMpegUrl = "application/x-mpegurl";
    public const string DashXml = "application/dash+xml";
    public const string VideoMp4 = "video/mp4";
    public const string AudioMp4 = "audio/mp4";
}

/// <summary>Why <see cref="StreamDetector.Detect"/> took or refused an address.</summary>
public static class StreamDetectionReasonCodes
{
    public const string DetectedStream = "detected_stream";
    public const string InvalidUrl = "invalid_url";
    public const string IsSegment = "is_segment";
    public const string Denied = "denied";
    public const string NotAStream = "not_a_stream";
    public const string TooSmall = "too_small";
    public const string Ad = "ad";
}
