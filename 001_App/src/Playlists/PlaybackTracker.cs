/*
 * Keeps the latest media report from each frame, picks a main element from the recent ones, and on
 * each Observe call works out whether that element is in an ad phase or playing content, recording
 * when each state starts and ends. Observe drives everything else. It feeds bounded histories of
 * element durations, segment directories and segment loads, which the query methods read back
 * against the current phase state. A separate per-key resolution ledger gates automatic attempts
 * with a backoff, a retry cap and an empty-run limit. Reset clears the per-recording state, but it
 * keeps the seen-frame times and only clears the Resolved flags in the ledger.
 */
using System.Globalization;
using AdFilter;
using App.Strings;
using Streaming;
using ChromeMediaReport = Playlists.PlaybackSnapshot;
using SegmentedLoadActivity = Playlists.LoadTracker;
using SegmentLoadSpan = Playlists.FolderLoadStats;

namespace Playlists;

/// <summary>
/// Tracks which reported media element is currently the main one and decides
/// whether it is playing an advertisement or the real content, along with the
/// transition times used to line the recording up with it.
/// </summary>
public sealed class PlaybackTracker
{
    /// <summary>
    /// TryBeginResolution uses these two limits: MaxRetries caps counted automatic attempts per
    /// key, and MinRetryCount is the number of empty results that stops further automatic attempts.
    /// </summary>
    public const int MaxRetries = 4;
    public const int MinRetryCount = 2;
    /// <summary>
    /// Observe uses this: an ad-flagged main element longer than this, from a non-default ad
    /// source, is given the long-ad override instead of being treated as an ad.
    /// </summary>
    public const double LongAdThresholdSeconds = 600d;
    /// <summary>
    /// IsNearEndOfAd uses these two bounds for the estimated start point and the time still
    /// remaining.
    /// </summary>
    public const double MinElapsedSeconds = 10d;
    public const double MaxRemainingSeconds = 60d;

    /// <summary>
    /// Limits on the bounded collections below. When a limit is exceeded, the oldest entries are
    /// dropped first.
    /// </summary>
    private const int MaxPendingFrames = 8;
    private const int MaxElementDurationReadings = 20;
    private const int MaxSegmentRecords = 48;
    private const int MaxResolutionStates = 16;
    private const int MaxSeenFrames = 16;

    /// <summary>
    /// Only pending reports at most this old take part in choosing the main element. RetryBackoff
    /// is the minimum gap between automatic resolution starts for one key.
    /// </summary>
    public static readonly TimeSpan ReportRecencyWindow = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan RetryBackoff = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan ReportTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// An ad phase on a main element that keeps playing for this long is no longer
    /// treated as an ad.
    /// </summary>
    public static readonly TimeSpan AdPhaseStallWindow = TimeSpan.FromSeconds(240);

    public static readonly TimeSpan MinSeekWindow = TimeSpan.FromSeconds(8);
    /// <summary>
    /// MediaSeenWindow is read by WasMediaRecentlySeen, AdvanceGrace by IsContentAdvancing, and
    /// AdPhaseStartWindow by IsAdPhaseNear.
    /// </summary>
    public static readonly TimeSpan MediaSeenWindow = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan AdvanceGrace = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan AdPhaseStartWindow = TimeSpan.FromSeconds(3);

    /// <summary>
    /// A duration reading that matches the previous reading in every compared field and arrives
    /// within this window is dropped.
    /// </summary>
    private static readonly TimeSpan DuplicateReadingWindow = TimeSpan.FromSeconds(1.5);

    /// <summary>
    /// Keyed by frame identity, so each frame keeps only its newest report.
    /// </summary>
    private readonly Dictionary<string, ReportEntry> pending = new(StringComparer.Ordinal);
    private readonly List<PlaybackSample> elementDurationReadings = [];
    private readonly List<SegmentRecord> segmentRecords = [];
    private readonly Dictionary<string, ResolutionState> resolutions = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by lowercase origin and filled by TrackFrameSeen. IsContentAdvancing uses it to decide
    /// whether a muted embedded element counts.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> frameSeenAt = new(StringComparer.Ordinal);

    /// <summary>
    /// rawAdPhase is the unfiltered ad signal from the last Observe, and rawAdPhaseSince is when it
    /// last rose. adPhaseOverride holds the reason an active raw signal is not counted as an ad,
    /// and it lasts until that raw signal drops.
    /// </summary>
    private bool rawAdPhase;
    private DateTimeOffset? rawAdPhaseSince;
    private string? mainIdentity;
    private DateTimeOffset? mainIdentitySince;
    private string? adPhaseOverride;

    public bool IsAdPhase { get; private set; }

    public DateTimeOffset? AdPhaseStartedAt { get; private set; }

    public DateTimeOffset? LastAdPhaseEndedAt { get; private set; }

    public bool IsContentPlaying { get; private set; }

    public DateTimeOffset? ContentPlayingSince { get; private set; }

    public string? YoutubeVideoId { get; private set; }

    public bool? YoutubeIsLive { get; private set; }

    public double? YoutubeDurationSeconds { get; private set; }

    public ChromeMediaReport? MainReport { get; private set; }

    /// <summary>
    /// The frame that produced the current <see cref="MainReport"/>.
    /// </summary>
    public string? MainFrameKey { get; private set; }

    /// <summary>
    /// Both return null while no main report exists, even though the backing fields keep their
    /// previous values.
    /// </summary>
    public string? MainIdentity => MainReport is not null ? mainIdentity : null;

    public DateTimeOffset? MainIdentitySince => MainReport is not null ? mainIdentitySince : null;

    public DateTimeOffset? LastReportAt { get; private set; }

    public DateTimeOffset? LastMediaSeenAt { get; private set; }

    public string? AdPhaseOverride => adPhaseOverride;

    public bool IsSingleMainVideo => MainReport is { } main && main.IsVideo && main.MainCount == 1;

    public IReadOnlyList<PlaybackSample> ElementDurationReadings => elementDurationReadings;

    /// <summary>
    /// Observe sets this back to false each time a new ad phase begins, and Reset clears it too.
    /// </summary>
    public bool AdEraFallbackApplied { get; set; }

    public SegmentedLoadActivity SegmentLoads { get; } = new();

    public StickySelector Correlation { get; } = new();

    /// <summary>
    /// Example: with playback since 10:00:00 and now at 10:00:05 the result is 5 seconds. It is
    /// zero when content is not playing or when now is not after the start.
    /// </summary>
    public TimeSpan ContentPlayingFor(DateTimeOffset now) =>
        IsContentPlaying && ContentPlayingSince is { } since && now > since ? now - since : TimeSpan.Zero;

    /// <summary>
    /// Covers only the latest ad phase, because each new start overwrites AdPhaseStartedAt.
    /// Example: with a start at 100 s and an end at 130 s, a time of 120 s gives true and 130 s
    /// gives false.
    /// </summary>
    public bool IsInAdPhaseAt(DateTimeOffset at)
    {
        if (AdPhaseStartedAt is not { } started || at < started) return false;
        if (IsAdPhase) return true;
        return LastAdPhaseEndedAt is { } ended && ended > started && at < ended;
    }

    /// <summary>
    /// Also accepts times shortly before the phase began. With a start at t, t minus 2 s gives true
    /// and t minus 4 s gives false.
    /// </summary>
    public bool IsAdPhaseNear(DateTimeOffset at)
    {
        if (IsInAdPhaseAt(at)) return true;
        return AdPhaseStartedAt is { } started && at < started && started - at <= AdPhaseStartWindow;
    }

    public bool WasMediaRecentlySeen(DateTimeOffset now) =>
        LastMediaSeenAt is { } seen && now - seen <= MediaSeenWindow;

    /// <summary>
    /// Stores the report, then recomputes main selection, ad phase, content state and video
    /// metadata from all fresh reports. The returned flags compare the result with the state from
    /// before this call.
    /// </summary>
    public PlaybackStateChange Observe(ChromeMediaReport report, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(report);

        var frameOrigin = BuildFrameIdentity(report.IsTopFrame, report.FrameUrl);
        pending[frameOrigin] = new ReportEntry(report, now);
        // Trimming happens before the freshness filter, so at most MaxPendingFrames frames can
        // compete. The just-stored report always survives because it has the latest time.
        TrimPending();
        LastReportAt = now;

        var fresh = pending
            .Where(kv => now - kv.Value.At <= ReportRecencyWindow)
            .ToList();
        var main = SelectMainReport(fresh, now, out var mainFrameKey);
        MainReport = main;
        MainFrameKey = mainFrameKey;

        if (main is not null)
        {
            LastMediaSeenAt = now;
            // Any change in frame, element, source or generation restarts mainIdentitySince. When
            // no main is found, the old identity is kept but hidden by the public properties.
            var identity = BuildMainIdentity(mainFrameKey, main);
            if (!string.Equals(identity, mainIdentity, StringComparison.Ordinal))
            {
                mainIdentity = identity;
                mainIdentitySince = now;
            }
        }

        // These prior values are taken before any update so that the rising and falling edges can
        // be detected.
        var wasAdPhase = IsAdPhase;
        var wasContentPlaying = IsContentPlaying;
        var videoId = YoutubeVideoId;

        // When no top-frame report is fresh, the default pair has a null Value, so topReport is
        // null.
        var topFrame = fresh.FirstOrDefault(kv => kv.Key == StringTable.TopFrameKey());
        var topReport = topFrame.Value?.Report;

        // The top document's ad flag always counts; an embedded main element only
        // while it is actually playing.
        var adSignal = (topReport?.AdPhase ?? false) ||
                       mainFrameKey != StringTable.TopFrameKey() &&
                       main is not null && main.AdPhase && !main.Paused && !main.Ended;
        // The start time is set only on a rising edge. When the signal drops, the override is
        // cleared as well, so the next ad is judged afresh.
        if (adSignal && !rawAdPhase)
        {
            rawAdPhaseSince = now;
        }
        else if (!adSignal)
        {
            rawAdPhaseSince = null;
            adPhaseOverride = null;
        }
        rawAdPhase = adSignal;

        // An override is looked for only while none is set, so once set it lasts for the rest of
        // this raw ad. reclassifiedForAdPhase is non-null only on the call that sets it, so
        // callers see the reason once.
        string? reclassifiedForAdPhase = null;
        if (adSignal && adPhaseOverride == null && main is not null)
        {
            // Example: a 900 s ad from a non-default source exceeds 600 s, so it gets the long-ad
            // override. Otherwise, a raw ad that has lasted over 240 s while still playing gets
            // the stalled override.
            if (main.DurationSeconds is { } duration && double.IsFinite(duration) &&
                duration > LongAdThresholdSeconds && main.AdSource != StringTable.DefaultAdSource())
            {
                reclassifiedForAdPhase = StringTable.LongAdOverride();
            }
            else if (rawAdPhaseSince is { } adSince && now - adSince > AdPhaseStallWindow &&
                     !main.Paused && !main.Ended)
            {
                reclassifiedForAdPhase = StringTable.StalledAdOverride();
            }
            adPhaseOverride = reclassifiedForAdPhase;
        }

        var isAdPhase = adSignal && adPhaseOverride == null;
        IsAdPhase = isAdPhase;
        // The start and end times change only on edges, so a continuous phase keeps its original
        // start.
        if (isAdPhase && !wasAdPhase)
        {
            AdPhaseStartedAt = now;
            AdEraFallbackApplied = false;
        }
        else if (!isAdPhase && wasAdPhase)
        {
            LastAdPhaseEndedAt = now;
        }

        // Content counts only when not in an ad phase, the report says playback is advancing, and
        // IsContentAdvancing agrees for the main frame.
        var contentPlaying = !isAdPhase && main is not null && main.IsAdvancingPlayback &&
                             IsContentAdvancing(mainFrameKey, main, now);
        IsContentPlaying = contentPlaying;
        if (contentPlaying && !wasContentPlaying)
        {
            ContentPlayingSince = now;
        }
        else if (!contentPlaying)
        {
            ContentPlayingSince = null;
        }

        // The top-frame report is preferred over the incoming one. A report without a video id
        // leaves all three values unchanged. The live flag and duration keep their old values only
        // when the id is the same; a new id without them sets both to null.
        var identityReport = topReport ?? report;
        if (identityReport.YoutubeVideoId is { } reportedVideoId)
        {
            var sameVideo = string.Equals(videoId, reportedVideoId, StringComparison.Ordinal);
            YoutubeVideoId = reportedVideoId;
            YoutubeIsLive = identityReport.YoutubeIsLive ?? (sameVideo ? YoutubeIsLive : null);
            YoutubeDurationSeconds = identityReport.YoutubeDurationSeconds ?? (sameVideo ? YoutubeDurationSeconds : null);
        }

        if (main is not null)
        {
            RecordElementDuration(main, mainFrameKey, isAdPhase, now);
        }
        // Ages are turned into absolute times by subtracting them from now.
        foreach (var activity in report.SegmentActivity)
        {
            RecordSegmentActivity(activity.Prefix, now - activity.Age);
        }
        foreach (var load in report.SegmentLoads)
        {
            // Loads whose prefix GetFolder rejects are skipped. The rest are recorded under the
            // reporting frame's identity.
            if (SegmentedLoadActivity.GetFolder(load.Prefix) is { } prefix) SegmentLoads.RecordPageLoads(
                prefix, frameOrigin, load.Ages.Select(age => now - age).ToList(), now);
        }

        return new PlaybackStateChange(
            contentPlaying && !wasContentPlaying,
            !contentPlaying && wasContentPlaying,
            isAdPhase && !wasAdPhase,
            !isAdPhase && wasAdPhase,
            videoId,
            YoutubeVideoId,
            reclassifiedForAdPhase);
    }

    /// <summary>
    /// Resets per-recording media-transition tracking.
    /// </summary>
    public void Reset()
    {
        // frameSeenAt and the resolution states are not cleared here. ClearResolvedFlags at the
        // end resets only the Resolved flags, so run counts and backoff times persist.
        pending.Clear();
        elementDurationReadings.Clear();
        segmentRecords.Clear();
        rawAdPhase = false;
        rawAdPhaseSince = null;
        adPhaseOverride = null;
        IsAdPhase = false;
        AdPhaseStartedAt = null;
        LastAdPhaseEndedAt = null;
        IsContentPlaying = false;
        ContentPlayingSince = null;
        YoutubeVideoId = null;
        YoutubeIsLive = null;
        YoutubeDurationSeconds = null;
        MainReport = null;
        MainFrameKey = null;
        mainIdentity = null;
        mainIdentitySince = null;
        AdEraFallbackApplied = false;
        SegmentLoads.Reset();
        Correlation.ResetAll();
        ClearResolvedFlags();
    }

    /// <summary>
    /// Returns false when no folder can be derived from the url, and records nothing in that case.
    /// </summary>
    public bool RecordSegmentLoad(string url, DateTimeOffset at, string? frameKey = null)
    {
        if (SegmentedLoadActivity.GetFolder(url) is not { } prefix) return false;
        SegmentLoads.RecordEngineLoad(prefix, at, frameKey);
        return true;
    }

    /// <summary>
    /// Returns the top-frame key when both URLs share an origin. When they differ, or the top URL
    /// has no origin, it returns a frame identity built from the frame's origin plus the
    /// StringEntry73 value. Returns null when the frame URL itself has no origin.
    /// </summary>
    public static string? BuildFrameKey(string frameUrl, string topUrl)
    {
        var origin = GetOrigin(frameUrl);
        if (origin == null) return null;
        var topOrigin = GetOrigin(topUrl);
        if (topOrigin == null || !string.Equals(topOrigin, origin, StringComparison.Ordinal))
        {
            return BuildFrameIdentity(false, origin + StringTable.StringEntry73());
        }
        return StringTable.TopFrameKey();
    }

    /// <summary>
    /// Returns an empty list unless content is playing. It queries from SampleWindow before now to
    /// one second ahead, with IsAdPhaseNear as the ad test. A load is kept when either frame key is
    /// null or when IsSameSource matches it to the main frame.
    /// </summary>
    public IReadOnlyList<SegmentLoadSpan> GetActiveSegments(DateTimeOffset now)
    {
        if (!IsContentPlaying) return [];
        var frameKey = MainFrameKey;
        return SegmentLoads.QueryStats(
            now - SourceMatcher.SampleWindow, now + TimeSpan.FromSeconds(1), IsAdPhaseNear,
            key => frameKey == null || key == null || IsSameSource(frameKey, key));
    }

    /// <summary>
    /// Frames that share an origin share one entry. When over capacity, the origin seen least
    /// recently is evicted first.
    /// </summary>
    public void TrackFrameSeen(string frameUrl, DateTimeOffset at)
    {
        if (GetOrigin(frameUrl) is not { } origin) return;
        frameSeenAt[origin] = at;
        while (frameSeenAt.Count > MaxSeenFrames)
        {
            frameSeenAt.Remove(frameSeenAt.OrderBy(kv => kv.Value).First().Key);
        }
    }

    /// <summary>
    /// The top frame always maps to the fixed key, whatever its URL. Other frames get the prefix
    /// plus the URL limited to 2048 characters, or StringEntry246 when LimitLength returns null.
    /// </summary>
    public static string BuildFrameIdentity(bool isTopFrame, string frameUrl)
    {
        if (!isTopFrame)
        {
            return StringTable.FramePrefix() + (ChromeMediaReport.LimitLength(frameUrl, 2048) ?? StringTable.StringEntry246());
        }
        return StringTable.TopFrameKey();
    }

    /// <summary>
    /// The top-frame key matches only itself. Other keys have the frame prefix stripped and are
    /// compared by origin, so two frames on the same scheme and authority with different paths
    /// match. Exact string equality is used when either origin cannot be parsed.
    /// </summary>
    public static bool IsSameSource(string? left, string? right)
    {
        if (left == null || right == null) return false;
        if (left == StringTable.TopFrameKey() || right == StringTable.TopFrameKey()) return left == right;
        var leftOrigin = GetOrigin(StripFramePrefix(left));
        var rightOrigin = GetOrigin(StripFramePrefix(right));
        if (leftOrigin == null || rightOrigin == null)
        {
            return string.Equals(left, right, StringComparison.Ordinal);
        }
        return string.Equals(leftOrigin, rightOrigin, StringComparison.Ordinal);
    }

    /// <summary>
    /// An explicit FrameKey wins. Otherwise it takes the text before the first '|' in SourceKey,
    /// and returns null when there is no '|' or the '|' is the first character.
    /// </summary>
    public static string? GetReadingFrameKey(PlaybackSample reading)
    {
        ArgumentNullException.ThrowIfNull(reading, StringTable.SampleParameterName());
        if (reading.FrameKey != null) return reading.FrameKey;
        var sourceKey = reading.SourceKey;
        if (string.IsNullOrEmpty(sourceKey)) return null;
        var separator = sourceKey.IndexOf('|', StringComparison.Ordinal);
        if (separator <= 0) return null;
        return sourceKey.Substring(0, separator);
    }

    /// <summary>
    /// True only once an ad phase has ended, while no ad phase is active, and only when some
    /// segment directory loaded at or after that end shares a directory with the url's directory.
    /// </summary>
    public bool IsAdSegmentAfterEnd(string url)
    {
        if (LastAdPhaseEndedAt is not { } since ||
            string.IsNullOrWhiteSpace(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return false;
        }
        var prefixUrl = DirectoryPrefix(uri);
        return !IsAdPhase && segmentRecords.Any(
            record => record.LastLoadedAt >= since && SharesDirectory(record.Prefix, prefixUrl));
    }

    /// <summary>
    /// Matches only while content is playing and the main source kind is Framing.Option1. The
    /// comparison ignores case and is tried against both the raw url and the url limited to 2048
    /// characters.
    /// </summary>
    public bool IsMainSourceUrl(string url)
    {
        if (IsContentPlaying && !string.IsNullOrWhiteSpace(url) &&
            MainReport is { } main && main.SourceKind == Framing.Option1)
        {
            return string.Equals(main.SourceUrl, url, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(main.SourceUrl, ChromeMediaReport.LimitLength(url, 2048), StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// The two opaque media-source values always match. Otherwise both strings must be absolute
    /// URIs. Identical absolute URIs match outright. Failing that, the source must lack a known
    /// file suffix, share scheme and authority with the manifest, and share a directory with it.
    /// </summary>
    public static bool IsAdvancingManifest(PlaybackSample reading, string manifestUrl)
    {
        ArgumentNullException.ThrowIfNull(reading, StringTable.SampleParameterName());
        var source = reading.MediaSource;
        if (source == StringTable.OpaqueMediaSource1() || source == StringTable.OpaqueMediaSource2())
        {
            return true;
        }
        if (string.IsNullOrWhiteSpace(source) ||
            string.IsNullOrWhiteSpace(manifestUrl) ||
            !Uri.TryCreate(source, UriKind.Absolute, out var sourceUri) ||
            !Uri.TryCreate(manifestUrl, UriKind.Absolute, out var manifestUri))
        {
            return false;
        }
        if (string.Equals(sourceUri.AbsoluteUri, manifestUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return !HasKnownFileSuffix(sourceUri.AbsolutePath) &&
               string.Equals(sourceUri.Scheme, manifestUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(sourceUri.Authority, manifestUri.Authority, StringComparison.OrdinalIgnoreCase) &&
               SharesDirectory(sourceUri.AbsoluteUri, DirectoryPrefix(manifestUri));
    }

    private static bool HasKnownFileSuffix(string path)
    {
        // Lowercasing once makes every suffix check ignore case.
        var lower = path.ToLowerInvariant();
        return lower.EndsWith(StringTable.FileSuffix1(), StringComparison.Ordinal) ||
               lower.EndsWith(StringTable.FileSuffix2(), StringComparison.Ordinal) ||
               lower.EndsWith(StringTable.FileSuffix3(), StringComparison.Ordinal) ||
               lower.EndsWith(StringTable.FileSuffix4(), StringComparison.Ordinal) ||
               lower.EndsWith(StringTable.FileSuffix5(), StringComparison.Ordinal) ||
               lower.EndsWith(StringTable.FileSuffix6(), StringComparison.Ordinal) ||
               lower.EndsWith(StringTable.FileSuffix7(), StringComparison.Ordinal) ||
               lower.EndsWith(StringTable.FileSuffix8(), StringComparison.Ordinal) ||
               lower.EndsWith(StringTable.FileSuffix9(), StringComparison.Ordinal);
    }

    /// <summary>
    /// The checks run in order: blocked, then, for automatic starts only, already resolved, too
    /// many empty runs, backoff, and retry cap. Example: after an automatic start at 0 s, an
    /// attempt at 15 s is refused with retryAt at 20 s. Forced starts skip these checks and are not
    /// counted, but they still reset the backoff clock.
    /// </summary>
    public bool TryBeginResolution(
        string key, bool forced, bool blocked, DateTimeOffset now, out string reason, out DateTimeOffset? retryAt)
    {
        retryAt = null;
        if (blocked)
        {
            reason = StringTable.ResolutionBlockedReason();
            return false;
        }
        var state = GetResolutionState(key);
        if (!forced)
        {
            if (state.Resolved)
            {
                reason = StringTable.AlreadyResolvedReason();
                return false;
            }
            if (state.EmptyRuns >= MinRetryCount)
            {
                reason = StringTable.EmptyRunsReason();
                return false;
            }
            if (state.LastStartedAt is { } lastStarted && now - lastStarted < RetryBackoff)
            {
                reason = StringTable.BackoffReason();
                retryAt = lastStarted + RetryBackoff;
                return false;
            }
            if (state.AutomaticRuns >= MaxRetries)
            {
                reason = StringTable.RetryLimitReason();
                return false;
            }
            state.AutomaticRuns++;
        }
        state.LastStartedAt = now;
        reason = forced ? StringTable.ForcedResolutionReason() : StringTable.AutomaticResolutionReason();
        return true;
    }

    /// <summary>
    /// Sets the backoff start with no checks, so later automatic attempts wait RetryBackoff from
    /// this time.
    /// </summary>
    public void MarkResolutionStarted(string key, DateTimeOffset at)
    {
        GetResolutionState(key).LastStartedAt = at;
    }

    /// <summary>
    /// Success marks the key resolved and clears its empty count. An empty failure adds to the
    /// count that blocks automatic attempts at MinRetryCount. Any other failure changes nothing.
    /// </summary>
    public void RecordResolutionResult(string key, bool resolved, bool empty = false)
    {
        var state = GetResolutionState(key);
        if (resolved)
        {
            state.Resolved = true;
            state.EmptyRuns = 0;
            return;
        }
        if (empty)
        {
            state.EmptyRuns++;
        }
    }

    /// <summary>
    /// Run counts, empty counts and start times are kept, so backoff and retry limits still apply
    /// after a reset.
    /// </summary>
    public void ClearResolvedFlags()
    {
        foreach (var state in resolutions.Values)
        {
            state.Resolved = false;
        }
    }

    /// <summary>
    /// Blank keys are mapped the same way GetResolutionState maps them. Unlike that method, this
    /// lookup never creates an entry.
    /// </summary>
    public bool IsResolved(string key) =>
        resolutions.TryGetValue(string.IsNullOrWhiteSpace(key) ? StringTable.StringEntry246() : key, out var state) &&
        state.Resolved;

    public static bool IsNewlyAdPhase(bool wasAdPhase, bool isAdPhase) => isAdPhase && !wasAdPhase;

    /// <summary>
    /// Only reports with a main element are candidates. They are ranked by advancing content first,
    /// then by being the top frame, then by visible area. The area is multiplied as long so large
    /// dimensions cannot overflow int.
    /// </summary>
    private ChromeMediaReport? SelectMainReport(
        List<KeyValuePair<string, ReportEntry>> fresh, DateTimeOffset now, out string? frameKey)
    {
        frameKey = null;
        var candidates = fresh.Where(kv => kv.Value.Report.HasMainElement).ToList();
        if (candidates.Count == 0) return null;
        var chosen = candidates
            .OrderByDescending(kv => IsContentAdvancing(kv.Key, kv.Value.Report, now))
            .ThenByDescending(kv => kv.Key == StringTable.TopFrameKey())
            .ThenByDescending(kv => (long)kv.Value.Report.VisibleWidth * (long)kv.Value.Report.VisibleHeight)
            .First();
        frameKey = chosen.Key;
        return chosen.Value.Report;
    }

    /// <summary>
    /// Paused or ended elements never count. The top frame or any unmuted element counts at once. A
    /// muted embedded element counts only if its origin was seen between now and now minus its
    /// advanced time minus AdvanceGrace. Example: with 30 s advanced, a sighting 35 s ago counts
    /// and one 45 s ago does not.
    /// </summary>
    private bool IsContentAdvancing(string? frameKey, ChromeMediaReport? report, DateTimeOffset now)
    {
        if (report == null || report.Paused || report.Ended) return false;
        if (frameKey == StringTable.TopFrameKey() || !report.Muted) return true;
        if (GetOrigin(report.FrameUrl) is not { } origin || !frameSeenAt.TryGetValue(origin, out var seenAt))
        {
            return false;
        }
        // Capping at one day keeps TimeSpan.FromSeconds within range for very large advanced
        // values.
        var advanced = TimeSpan.FromSeconds(Math.Min(report.AdvancedSeconds, TimeSpan.FromDays(1).TotalSeconds));
        return seenAt <= now && seenAt >= now - advanced - AdvanceGrace;
    }

    /// <summary>
    /// A change in any of the four parts gives a new identity. The generation is formatted with the
    /// invariant culture so the text is the same on every machine.
    /// </summary>
    private static string BuildMainIdentity(string? frameKey, ChromeMediaReport report) =>
        string.Join(
            '|',
            frameKey,
            report.ElementKey ?? StringTable.StringEntry246(),
            report.SourceKey,
            report.SourceGeneration.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Returns null when the limited URL is null or not absolute. Otherwise it returns the
    /// lowercased scheme, separator and authority, and the authority includes any non-default port.
    /// </summary>
    private static string? GetOrigin(string url)
    {
        var limited = ChromeMediaReport.LimitLength(url, 2048);
        if (limited == null || !Uri.TryCreate(limited, UriKind.Absolute, out var uri)) return null;
        return (uri.Scheme + StringTable.SchemeSeparator() + uri.Authority).ToLowerInvariant();
    }

    private static string StripFramePrefix(string key)
    {
        if (!key.StartsWith(StringTable.FramePrefix(), StringComparison.Ordinal)) return key;
        return key.Substring(StringTable.FramePrefix().Length);
    }

    /// <summary>
    /// Estimates where playback began as CurrentTime minus AdvancedSeconds, floored at zero.
    /// Example: with a duration of 120, a current time of 100 and 10 advanced, the start is 90.
    /// That is at least 10 and at least 30, and 30 remain, which is within 60, so the result is
    /// true. With a duration of 400 and the same start, 310 remain, so it is false.
    /// </summary>
    internal static bool IsNearEndOfAd(ChromeMediaReport report, double durationSeconds)
    {
        if (!double.IsFinite(durationSeconds) || durationSeconds <= 0d) return false;
        var startedAt = Math.Max(0d, report.CurrentTime - report.AdvancedSeconds);
        return startedAt >= MinElapsedSeconds &&
               startedAt >= durationSeconds * 0.25 &&
               durationSeconds - startedAt <= MaxRemainingSeconds;
    }

    private void RecordElementDuration(ChromeMediaReport report, string? frameKey, bool isAdPhase, DateTimeOffset now)
    {
        // Readings are compared only with the last one. Infinite durations equal each other, and
        // finite durations match within 0.001 s. Beyond 20 readings, the oldest are removed from
        // the front.
        if (report.DurationSeconds is not { } duration) return;
        var startedNearEnd = IsNearEndOfAd(report, duration);
        var sourceKey =
            $"{frameKey}{StringTable.StringEntry245()}{report.ElementKey ?? StringTable.StringEntry246()}{StringTable.StringEntry245()}{report.SourceKey}";
        if (elementDurationReadings.Count > 0)
        {
            var last = elementDurationReadings[^1];
            var sameDuration = double.IsPositiveInfinity(duration)
                ? double.IsPositiveInfinity(last.DurationSeconds)
                : Math.Abs(last.DurationSeconds - duration) < 0.001;
            if (sameDuration &&
                last.AdPhase == isAdPhase &&
                last.StartedNearEnd == startedNearEnd &&
                string.Equals(last.SourceKey, sourceKey, StringComparison.Ordinal) &&
                now - last.ReadAt < DuplicateReadingWindow)
            {
                return;
            }
        }
        elementDurationReadings.Add(new PlaybackSample(
            duration, now, isAdPhase, sourceKey, report.SourceKey, frameKey, startedNearEnd));
        if (elementDurationReadings.Count > MaxElementDurationReadings)
        {
            elementDurationReadings.RemoveRange(0, elementDurationReadings.Count - MaxElementDurationReadings);
        }
    }

    private void RecordSegmentActivity(string prefix, DateTimeOffset at)
    {
        // A prefix seen again moves to the end, so the front holds the entries touched least
        // recently, which trimming removes first. Its time only moves forward, and an earlier load
        // never rolls it back.
        var index = segmentRecords.FindIndex(record => string.Equals(record.Prefix, prefix, StringComparison.Ordinal));
        if (index >= 0)
        {
            var existing = segmentRecords[index];
            segmentRecords.RemoveAt(index);
            segmentRecords.Add(existing.LastLoadedAt >= at ? existing : existing with { LastLoadedAt = at });
        }
        else
        {
            segmentRecords.Add(new SegmentRecord(prefix, at));
        }
        if (segmentRecords.Count > MaxSegmentRecords)
        {
            segmentRecords.RemoveRange(0, segmentRecords.Count - MaxSegmentRecords);
        }
    }

    private void TrimPending()
    {
        while (pending.Count > MaxPendingFrames)
        {
            // Each pass evicts the frame whose report arrived earliest.
            var oldest = pending.OrderBy(kv => kv.Value.At).First().Key;
            pending.Remove(oldest);
        }
    }

    private ResolutionState GetResolutionState(string key)
    {
        // Blank keys share one entry. When the ledger is full, the entry with the earliest start
        // is evicted, and entries never started rank first because they sort as MinValue.
        var normalized = string.IsNullOrWhiteSpace(key) ? StringTable.StringEntry246() : key;
        if (resolutions.TryGetValue(normalized, out var state)) return state;
        if (resolutions.Count >= MaxResolutionStates)
        {
            var oldest = resolutions.OrderBy(kv => kv.Value.LastStartedAt ?? DateTimeOffset.MinValue).First().Key;
            resolutions.Remove(oldest);
        }
        state = new ResolutionState();
        resolutions[normalized] = state;
        return state;
    }

    /// <summary>
    /// Builds the lowercased scheme, separator and authority, followed by the path up to and
    /// including the last slash. For example, the path /a/b/seg1.ts gives the directory /a/b/.
    /// </summary>
    private static string DirectoryPrefix(Uri uri)
    {
        var path = uri.AbsolutePath;
        var slash = path.LastIndexOf('/');
        var directory = slash >= 0 ? path.Substring(0, slash + 1) : StringTable.StringEntry73();
        return (uri.Scheme + StringTable.SchemeSeparator() + uri.Authority + directory).ToLowerInvariant();
    }

    /// <summary>
    /// Matches when the url's directory lies under the prefix, or when the prefix lies under a
    /// directory deeper than the host root. The root exclusion stops a top-level url from matching
    /// every prefix on the same host.
    /// </summary>
    private static bool SharesDirectory(string url, string prefixUrl)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var directory = DirectoryPrefix(uri);
        if (directory.StartsWith(prefixUrl, StringComparison.Ordinal)) return true;
        var root = (uri.Scheme + StringTable.SchemeSeparator() + uri.Authority + StringTable.StringEntry73()).ToLowerInvariant();
        return prefixUrl.StartsWith(directory, StringComparison.Ordinal) && directory.Length > root.Length;
    }

    private sealed record ReportEntry(ChromeMediaReport Report, DateTimeOffset At);

    private sealed record SegmentRecord(string Prefix, DateTimeOffset LastLoadedAt);

    /// <summary>
    /// Mutable, and GetResolutionState hands out the stored instance, so changes made by callers
    /// persist in the ledger.
    /// </summary>
    private sealed class ResolutionState
    {
        public DateTimeOffset? LastStartedAt { get; set; }

        public int AutomaticRuns { get; set; }

        public bool Resolved { get; set; }

        public int EmptyRuns { get; set; }
    }
}
