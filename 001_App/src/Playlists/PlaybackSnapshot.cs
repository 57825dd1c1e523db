/*
 * Turns a JSON playback message into an immutable record describing a page's main media element,
 * and yields null unless the root is an object carrying the expected producer value. FromJson
 * reads each field through small helpers that accept only the right JSON kind (numbers also from
 * invariant-culture strings). It then clamps numbers into fixed ranges and drops strings that fail
 * URL, pattern or allow-list checks, so consumers see defaults instead of malformed input. An
 * optional YouTube object and a shared segments array feed extra fields; the segments array is
 * walked twice, once for each derived list, with identical prefix filtering.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Playlists;

/// <summary>
/// Playback state of a page's main media element, parsed from a JSON message.
/// </summary>
public sealed record PlaybackSnapshot
{
    public const string PlaybackMarker = "evtefen-playback";
    public const int MaxUrlLength = 2048;
    public const int MaxPrefixLength = 512;
    public const int MaxSegments = 8;
    /// <summary>
    /// Cap on start times kept for one segment in SegmentLoads; rejected entries do not count
    /// toward it.
    /// </summary>
    public const int MaxSampleTimes = 16;
    public const int MaxDimension = 16_384;
    /// <summary>
    /// Visible (on-page) sizes get a wider cap than the intrinsic video sizes bounded by
    /// MaxDimension.
    /// </summary>
    public const int MaxVisibleDimension = 100_000;
    public const int MaxGeneration = 1_000_000;
    /// <summary>
    /// Reported durations at or above this are treated as live (infinite) by JsonDuration but
    /// discarded by JsonYouTubeDuration.
    /// </summary>
    public const double MaxDurationSeconds = 1_000_000_000d;
    public const double MaxFiniteSeconds = 1e+09;
    public const double MinAdvancedSeconds = 2d;
    /// <summary>
    /// Upper bound for a segment's activity time; larger reported offsets are cut down to sixty
    /// seconds rather than dropped.
    /// </summary>
    public static readonly TimeSpan MaxActivityTime = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Window for segment start offsets; starts beyond ten seconds are dropped, not clamped.
    /// </summary>
    public static readonly TimeSpan MaxLoadTime = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Anchored allow-list for Event: a name that is missing, differs in case or only contains an
    /// allowed word leaves Event null.
    /// </summary>
    private static readonly Regex EventPattern = new(
        "^(?:play|playing|pause|timeupdate|ended|volumechange|ratechange|seek(?:ing|ed)|durationchange|loadedmetadata|canplay|canplaythrough|emptied|abort|stalled|suspend|waiting|error|bufferedampled)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// ElementKey must be 1 to 16 ASCII digits: "42" is kept, while "4a" or a 17-digit string
    /// becomes null.
    /// </summary>
    private static readonly Regex ElementKeyFormat = new(
        "^[0-9]{1,16}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex YouTubeVideoId = new(
        "^[A-Za-z0-9_-]{11}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Both lists start empty rather than null, so an initializer that omits them still yields
    /// enumerable lists.
    /// </summary>
    public PlaybackSnapshot()
    {
        SegmentActivity = Array.Empty<YouTubeSegmentActivity>();
        SegmentLoads = Array.Empty<YouTubeSegmentLoad>();
    }

    public bool IsTopFrame { get; init; }
    public string? FrameUrl { get; init; }
    public Framing SourceKind { get; init; }
    public string? SourceUrl { get; init; }
    /// <summary>
    /// Null when missing or not positive; positive infinity marks a live stream or a value of at
    /// least MaxDurationSeconds.
    /// </summary>
    public double? DurationSeconds { get; init; }
    public double CurrentTime { get; init; }
    public double AdvancedSeconds { get; init; }
    /// <summary>
    /// Defaults to true: FromJson sets false only when the message holds an explicit JSON false.
    /// </summary>
    public bool Paused { get; init; }
    public bool Ended { get; init; }
    public int VideoWidth { get; init; }
    public int VideoHeight { get; init; }
    public int VisibleWidth { get; init; }
    public int VisibleHeight { get; init; }
    public bool Muted { get; init; }
    public bool Loop { get; init; }
    public bool AdPhase { get; init; }
    public string? AdSource { get; init; }
    public bool IsVideo { get; init; }
    public int MainCount { get; init; }
    public string? ElementKey { get; init; }
    public int SourceGeneration { get; init; }
    public string? Event { get; init; }

    /// <summary>
    /// YouTube video id, or null when it is absent or does not match the expected format.
    /// </summary>
    public string? YoutubeVideoId { get; init; }

    /// <summary>Whether the YouTube data reports a live broadcast, when given.</summary>
    public bool? YoutubeIsLive { get; init; }

    /// <summary>Total duration from the YouTube data, when it is positive and finite.</summary>
    public double? YoutubeDurationSeconds { get; init; }

    /// <summary>Segments with their activity time, bounded to eight.</summary>
    public IReadOnlyList<YouTubeSegmentActivity> SegmentActivity { get; init; }

    /// <summary>Segments with their sorted start times, bounded to eight.</summary>
    public IReadOnlyList<YouTubeSegmentLoad> SegmentLoads { get; init; }

    /// <summary>
    /// False only for Unknown2, which ParseSource returns for a blank source or the NoSource token.
    /// </summary>
    public bool HasMainElement => SourceKind != Framing.Unknown2;
    public bool IsLiveHint => DurationSeconds is double.PositiveInfinity;
    public bool LooksLikeBackgroundClip => Muted && Loop;
    /// <summary>
    /// A non-video element counts as rendered; a video needs both visible sizes positive
    /// (&amp;&amp; binds tighter than ||).
    /// </summary>
    public bool IsRendered => !IsVideo || VisibleWidth > 0 && VisibleHeight > 0;
    /// <summary>
    /// Needs at least two seconds of reported advance, so AdvancedSeconds 1.5 is not advancing; a
    /// muted looping clip is excluded as background.
    /// </summary>
    public bool IsAdvancingPlayback =>
        HasMainElement && !Paused && !Ended && AdvancedSeconds >= 2d && !LooksLikeBackgroundClip && IsRendered;

    /// <summary>
    /// Direct sources key on their normalized URL, so distinct URLs stay distinct; every other kind
    /// collapses to one fixed token.
    /// </summary>
    public string SourceKey => SourceKind switch
    {
        Framing.Direct => SourceUrl ?? PlaybackReportKeys.SourceUrl,
        Framing.Blank => PlaybackReportKeys.BlobUrl,
        Framing.Inline => PlaybackReportKeys.MediaSource,
        Framing.Other => PlaybackReportKeys.UnknownSource,
        _ => PlaybackReportKeys.NoSource,
    };

    /// <summary>
    /// Returns null for a non-object root or a producer value that differs under ordinal,
    /// case-sensitive comparison; every other field failure only falls back to a default.
    /// </summary>
    public static PlaybackSnapshot? FromJson(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !string.Equals(
                JsonString(root, PlaybackReportKeys.ProducerKey),
                PlaybackReportKeys.ProducerValue,
                StringComparison.Ordinal))
        {
            return null;
        }

        (var kind, var sourceUrl) = ParseSource(JsonString(root, PlaybackReportKeys.SourceTypeKey));
        // The YouTube fields are read only when that property is a JSON object; otherwise all
        // three stay null.
        JsonElement youtube;
        var youTubeObject = root.TryGetProperty(PlaybackReportKeys.YouTubeKey, out youtube)
            && youtube.ValueKind == JsonValueKind.Object
            ? youtube
            : (JsonElement?)null;
        var videoId = youTubeObject is { } youTubeElement
            ? JsonString(youTubeElement, PlaybackReportKeys.VideoIdKey)
            : null;
        // An id failing the format is dropped without rejecting the whole message.
        if (videoId is not null && !YouTubeVideoId.IsMatch(videoId))
        {
            videoId = null;
        }
        var adPhase = JsonBool(root, PlaybackReportKeys.AdPhaseKey) ?? false;
        var adSource = JsonString(root, PlaybackReportKeys.AdSourceKey);
        // Only the two known ad source tokens survive; anything else becomes null here and, during
        // an ad phase, later falls back to the linear token.
        if (adSource is not (PlaybackReportKeys.AdSourceLinear or PlaybackReportKeys.AdSourcePrimetime))
        {
            adSource = null;
        }
        var eventName = JsonString(root, PlaybackReportKeys.EventKey);
        var elementKey = JsonString(root, PlaybackReportKeys.ElementKeyKey);
        if (elementKey is not null && !ElementKeyFormat.IsMatch(elementKey))
        {
            elementKey = null;
        }

        // Paused and IsVideo use "!= false", so a missing or non-boolean value counts as true;
        // IsVideo is also forced false when ParseSource found no main element, and AdSource is
        // kept only while adPhase is true.
        var parsed = new PlaybackSnapshot
        {
            IsTopFrame = JsonBool(root, PlaybackReportKeys.TopLevelKey) ?? false,
            FrameUrl = NormalizeUrl(JsonString(root, PlaybackReportKeys.UrlKey), MaxUrlLength),
            SourceKind = kind,
            SourceUrl = sourceUrl,
            DurationSeconds = JsonDuration(root, PlaybackReportKeys.DurationKey),
            CurrentTime = ClampSeconds(JsonDouble(root, PlaybackReportKeys.CurrentTimeKey)),
            AdvancedSeconds = ClampSeconds(JsonDouble(root, PlaybackReportKeys.AdvancedSecondsKey)),
            Paused = JsonBool(root, PlaybackReportKeys.PausedKey) != false,
            Ended = JsonBool(root, PlaybackReportKeys.EndedKey) ?? false,
            VideoWidth = ClampDimension(JsonDouble(root, PlaybackReportKeys.VideoWidthKey)),
            VideoHeight = ClampDimension(JsonDouble(root, PlaybackReportKeys.VideoHeightKey)),
            VisibleWidth = ClampVisibleDimension(JsonDouble(root, PlaybackReportKeys.VisibleWidthKey)),
            VisibleHeight = ClampVisibleDimension(JsonDouble(root, PlaybackReportKeys.VisibleHeightKey)),
            Muted = JsonBool(root, PlaybackReportKeys.MutedKey) ?? false,
            Loop = JsonBool(root, PlaybackReportKeys.LoopKey) ?? false,
            AdPhase = adPhase,
            AdSource = adPhase ? adSource ?? PlaybackReportKeys.AdSourceLinear : null,
            IsVideo = JsonBool(root, PlaybackReportKeys.IsVideoKey) != false && kind != Framing.Unknown2,
            MainCount = ClampMainCount(JsonDouble(root, PlaybackReportKeys.MainCountKey)),
            ElementKey = elementKey,
            SourceGeneration = ClampSourceGeneration(JsonDouble(root, PlaybackReportKeys.SourceGenerationKey)),
            Event = eventName is not null && EventPattern.IsMatch(eventName)
                ? eventName
                : null,
            YoutubeVideoId = videoId,
            YoutubeIsLive = youTubeObject is { } value
                ? JsonBool(value, PlaybackReportKeys.YouTubeIsLiveKey)
                : null,
            YoutubeDurationSeconds = youTubeObject is { } durationObject
                ? JsonYouTubeDuration(durationObject, PlaybackReportKeys.YouTubeDurationKey)
                : null,
            SegmentActivity = ParseSegmentActivity(root),
            SegmentLoads = ParseSegmentLoads(root),
        };
        return parsed;
    }

    /// <summary>
    /// Returns the absolute HTTP(S) form of value, or null when it is blank, longer than maxUrlLength or not HTTP(S).
    /// </summary>
    public static string? NormalizeUrl(string? value, int maxUrlLength = MaxUrlLength)
    {
        // The length limit applies before trimming, so surrounding whitespace counts toward it.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maxUrlLength)
        {
            return null;
        }
        // AbsoluteUri returns the escaped canonical form (lowercased scheme and host, a root path
        // added), so equal URLs compare equal as keys and prefixes.
        return Uri.TryCreate(value.Trim(), UriKind.Absolute, out var url)
            && (url.Scheme == Uri.UriSchemeHttp || url.Scheme == Uri.UriSchemeHttps)
            ? url.AbsoluteUri
            : null;
    }

    /// <summary>Null when value is blank; otherwise value cut to at most maxLength characters.</summary>
    public static string? LimitLength(string? value, int maxLength) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Length <= maxLength ? value : value[..maxLength];

    /// <summary>Maps a source token or URL to its framing and, for HTTP(S) sources, the normalized URL.</summary>
    private static (Framing Kind, string? SourceUrl) ParseSource(string? value)
    {
        // The fixed tokens are matched by exact equality before any URL parsing, so a token is
        // never mistaken for a URL.
        if (string.IsNullOrWhiteSpace(value) || value == PlaybackReportKeys.NoSource)
        {
            return (Framing.Unknown2, null);
        }
        if (value == PlaybackReportKeys.BlobUrl)
        {
            return (Framing.Blank, null);
        }
        if (value == PlaybackReportKeys.MediaSource)
        {
            return (Framing.Inline, null);
        }
        // A non-blank value that is neither a token nor an absolute HTTP(S) URL, such as a
        // relative path, maps to Other with no URL.
        var bounded = NormalizeUrl(value, MaxUrlLength);
        return bounded is not null
            ? (Framing.Direct, bounded)
            : (Framing.Other, null);
    }

    /// <summary>
    /// Builds at most MaxSegments entries: the cap counts kept entries, so skipped items do not use
    /// up slots.
    /// </summary>
    private static IReadOnlyList<YouTubeSegmentActivity> ParseSegmentActivity(JsonElement root)
    {
        if (!root.TryGetProperty(PlaybackReportKeys.SegmentsKey, out var array)
            || array.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<YouTubeSegmentActivity>();
        }
        var parsed = new List<YouTubeSegmentActivity>();
        foreach (var item in array.EnumerateArray())
        {
            if (parsed.Count >= MaxSegments)
            {
                break;
            }
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var prefix = NormalizeUrl(JsonString(item, PlaybackReportKeys.PrefixKey), MaxPrefixLength);
            // Duplicates are compared by normalized prefix, and the first occurrence wins.
            if (prefix is null || parsed.Any(existing => string.Equals(existing.Prefix, prefix, StringComparison.Ordinal)))
            {
                continue;
            }
            // The offset field is read as milliseconds; missing, non-positive or non-finite values
            // give zero, and 90000 becomes 60 seconds through the MaxActivityTime cap.
            var durationMilliseconds = JsonDouble(item, PlaybackReportKeys.OffsetKey);
            parsed.Add(new YouTubeSegmentActivity(
                prefix,
                durationMilliseconds is > 0 && double.IsFinite(durationMilliseconds.Value)
                    ? TimeSpan.FromMilliseconds(Math.Min(durationMilliseconds.Value, MaxActivityTime.TotalMilliseconds))
                    : TimeSpan.Zero));
        }
        return parsed;
    }

    /// <summary>
    /// Walks the same segments array as ParseSegmentActivity with the same prefix rules, so both
    /// lists hold the same prefixes in the same order.
    /// </summary>
    private static IReadOnlyList<YouTubeSegmentLoad> ParseSegmentLoads(JsonElement root)
    {
        if (!root.TryGetProperty(PlaybackReportKeys.SegmentsKey, out var array)
            || array.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<YouTubeSegmentLoad>();
        }
        var parsed = new List<YouTubeSegmentLoad>();
        foreach (var item in array.EnumerateArray())
        {
            if (parsed.Count >= MaxSegments)
            {
                break;
            }
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var prefix = NormalizeUrl(JsonString(item, PlaybackReportKeys.PrefixKey), MaxPrefixLength);
            if (prefix is null || parsed.Any(existing => string.Equals(existing.Prefix, prefix, StringComparison.Ordinal)))
            {
                continue;
            }
            var starts = new List<TimeSpan>();
            if (item.TryGetProperty(PlaybackReportKeys.SegmentStartsKey, out var startsArray)
                && startsArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var start in startsArray.EnumerateArray())
                {
                    if (starts.Count >= MaxSampleTimes)
                    {
                        break;
                    }
                    double offsetMilliseconds;
                    // Only real JSON numbers within 0 to 10000 ms are kept; a string such as "500"
                    // or a value of 12000 is skipped.
                    if (start.ValueKind == JsonValueKind.Number
                        && start.TryGetDouble(out offsetMilliseconds)
                        && double.IsFinite(offsetMilliseconds)
                        && offsetMilliseconds >= 0
                        && offsetMilliseconds <= MaxLoadTime.TotalMilliseconds)
                    {
                        starts.Add(TimeSpan.FromMilliseconds(offsetMilliseconds));
                    }
                }
            }
            else
            {
                // Without a starts array, the single offset field is used instead; JsonDouble
                // accepts numeric strings here, and a negative offset is raised to zero while one
                // above 10000 is dropped.
                var startMilliseconds = JsonDouble(item, PlaybackReportKeys.OffsetKey);
                if (startMilliseconds is { } startOffset
                    && double.IsFinite(startOffset)
                    && startOffset <= MaxLoadTime.TotalMilliseconds)
                {
                    starts.Add(TimeSpan.FromMilliseconds(Math.Max(0d, startOffset)));
                }
            }
            // Sorting gives ascending start times whatever order the message listed them in; a
            // segment may still end up with no starts.
            starts.Sort();
            parsed.Add(new YouTubeSegmentLoad(prefix, starts));
        }
        return parsed;
    }

    /// <summary>
    /// Returns the text only for a JSON string; numbers, booleans and null give null.
    /// </summary>
    private static string? JsonString(JsonElement obj, string name)
    {
        JsonElement value;
        return obj.TryGetProperty(name, out value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Only the literals true and false count; a string "true" or a number yields null, just as a
    /// missing property does.
    /// </summary>
    private static bool? JsonBool(JsonElement obj, string name)
    {
        JsonElement value;
        if (!obj.TryGetProperty(name, out value))
        {
            return null;
        }
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null,
        };
    }

    /// <summary>
    /// Accepts JSON numbers or strings parsed with the invariant culture, so "1.5" parses while
    /// "1,5" fails; string parsing can also yield NaN or infinity, which callers filter.
    /// </summary>
    private static double? JsonDouble(JsonElement obj, string name)
    {
        JsonElement value;
        if (!obj.TryGetProperty(name, out value))
        {
            return null;
        }
        double number;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out number))
        {
            return number;
        }
        double text;
        return value.ValueKind == JsonValueKind.String
            && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out text)
            ? text
            : null;
    }

    /// <summary>
    /// The Live token maps to infinity; for numbers, 3600 stays 3600, 0 or NaN gives null and 2e9
    /// gives infinity.
    /// </summary>
    private static double? JsonDuration(JsonElement obj, string name)
    {
        JsonElement value;
        if (obj.TryGetProperty(name, out value)
            && value.ValueKind == JsonValueKind.String
            && value.GetString() == PlaybackReportKeys.Live)
        {
            return double.PositiveInfinity;
        }

        var number = JsonDouble(obj, name);
        if (number is null || double.IsNaN(number.Value) || number.Value <= 0)
        {
            return null;
        }
        return number.Value >= MaxDurationSeconds || double.IsPositiveInfinity(number.Value)
            ? double.PositiveInfinity
            : number.Value;
    }

    /// <summary>
    /// Unlike JsonDuration there is no Live token and no infinity: out-of-range values give null,
    /// so this field is always finite when present.
    /// </summary>
    private static double? JsonYouTubeDuration(JsonElement obj, string name)
    {
        var number = JsonDouble(obj, name);
        return number is not > 0
            || !double.IsFinite(number.Value)
            || number.Value >= MaxDurationSeconds
                ? null
                : number.Value;
    }

    /// <summary>
    /// Negative, zero, missing and non-finite values give 0; everything else is capped at
    /// MaxFiniteSeconds, so 5e9 becomes 1e9.
    /// </summary>
    private static double ClampSeconds(double? value)
    {
        return value is > 0 && double.IsFinite(value.Value)
            ? Math.Min(value.Value, MaxFiniteSeconds)
            : 0;
    }

    /// <summary>
    /// Math.Round rounds midpoints to even, so 2.5 becomes 2; 20000 is capped to 16384 and
    /// negatives give 0.
    /// </summary>
    private static int ClampDimension(double? value)
    {
        if (value is not > 0 || !double.IsFinite(value.Value))
        {
            return 0;
        }
        return (int)Math.Min(Math.Round(value.Value), MaxDimension);
    }

    /// <summary>
    /// The count is rounded and capped at 64, so 70.4 gives 64 and 3.6 gives 4.
    /// </summary>
    private static int ClampMainCount(double? value)
    {
        if (value is not > 0 || !double.IsFinite(value.Value))
        {
            return 0;
        }
        return (int)Math.Min(Math.Round(value.Value), 64);
    }

    /// <summary>
    /// The generation is rounded and capped at MaxGeneration; values missing or not above zero give
    /// 0.
    /// </summary>
    private static int ClampSourceGeneration(double? value)
    {
        if (value is not > 0 || !double.IsFinite(value.Value))
        {
            return 0;
        }
        return (int)Math.Min(Math.Round(value.Value), MaxGeneration);
    }

    /// <summary>
    /// Rounds like ClampDimension but caps at MaxVisibleDimension, so 150000 gives 100000.
    /// </summary>
    private static int ClampVisibleDimension(double? value)
    {
        if (value is not > 0 || !double.IsFinite(value.Value))
        {
            return 0;
        }
        return (int)Math.Min(Math.Round(value.Value), MaxVisibleDimension);
    }
}
