/*
 * Classifies a stream as VOD, live or undecided from a mixed list of evidence records. Decide
 * snapshots the non-null records with their capture ticks and input position. It then feeds
 * playlist groups, per-record signals and finally segment-duration samples into one
 * SignalCollector, which gathers strong and weak signals, notes and candidate durations. Resolve
 * reads that collector once: strong signals decide by source rank, otherwise weak signals are
 * counted per distinct source. A duration is attached only to non-live verdicts, preferring
 * manifest or response durations, then probe durations, then segment-derived ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Playlists2;
using Streaming;
namespace AdFilter;

// The verdict layer of the stream kind prober. It turns normalized evidence (durations, live
// flags, playlist types, response headers, segment duration samples) into a classification:
// the Vod / Live / undecided decision with its confidence, lean and known duration.
public sealed record StreamClassification(PaddingMode Kind, Direction Confidence, PaddingMode Lean, TimeSpan? KnownDuration, string Reason)
{
    /// <summary>
    /// A segment-duration plateau must exceed this many seconds to count as VOD evidence; a shorter
    /// one only yields a note.
    /// </summary>
    public const double LongDurationSeconds = 45d;

    /// <summary>
    /// Consecutive segment durations within this many seconds of each other count as unchanged; a
    /// larger rise counts as growth.
    /// </summary>
    public const double SegmentToleranceSeconds = 1d;

    /// <summary>
    /// A rise larger than this is not counted as a growth step. For example, 60 s to 200 s is
    /// skipped, though it still becomes the new comparison base.
    /// </summary>
    public const double MaxSegmentGapSeconds = 30d;

    /// <summary>
    /// Durations at or above this value are normalized to positive infinity and treated as
    /// unbounded.
    /// </summary>
    public const double MaxFiniteDurationSeconds = 604800d;

    /// <summary>
    /// Starting value for the time a segment-duration plateau must span before it is trusted as
    /// VOD.
    /// </summary>
    public static readonly TimeSpan BaseGapTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Minimum plateau span once any live context exists: a growth step, any live signal, or a
    /// sample that started near the end.
    /// </summary>
    public static readonly TimeSpan LiveGapTolerance = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Floor on the plateau span after exactly one growth step, raised to twice the largest gap
    /// between reads.
    /// </summary>
    public static readonly TimeSpan SegmentGapTolerance = TimeSpan.FromSeconds(30);

    public static readonly TimeSpan LongEnoughDuration = TimeSpan.FromSeconds(10);

    public static readonly TimeSpan FallbackDurationThreshold = TimeSpan.FromSeconds(12);

    /// <summary>
    /// A single shared undecided verdict with no duration, returned when Decide receives no
    /// non-null evidence.
    /// </summary>
    private static readonly StreamClassification UndecidedInstance = new(PaddingMode.Option0, Direction.Option0, PaddingMode.Option0, null, "no evidence");

    public static StreamClassification Undecided => UndecidedInstance;

    /// <summary>
    /// Option1 is VOD and Option2 is Live, as DescribeKind and ToLifecycleKind show; Option0 means
    /// undecided.
    /// </summary>
    public bool IsKnown => Kind != PaddingMode.Option0;

    /// <summary>
    /// An undecided verdict that still carries a duration is treated as VOD; otherwise it falls
    /// back to the weak lean. For example, Kind Option0 with KnownDuration 300 s gives Option1.
    /// </summary>
    public PaddingMode FallbackKind => IsKnown
        ? Kind
        : KnownDuration is not null
            ? PaddingMode.Option1
            : Lean;

    public EvteFen.Core.Models.StreamLifecycleKind ToLifecycleKind() => this.Kind switch
    {
        PaddingMode.Option1 => EvteFen.Core.Models.StreamLifecycleKind.Vod,
        PaddingMode.Option2 => EvteFen.Core.Models.StreamLifecycleKind.Live,
        _ => EvteFen.Core.Models.StreamLifecycleKind.Unknown
    };

    /// <summary>
    /// A null or undecided verdict is never usable. A weak one is usable only when allowWeak is
    /// set.
    /// </summary>
    public static bool IsUsableVerdict(StreamClassification verdict, bool isWeak, bool allowWeak)
    {
        return verdict is not null
            && verdict.IsKnown
            && (!isWeak || allowWeak);
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this reads as duration ≥ 10 s, or (not live and
    /// fallback ≥ 12 s). For example, 8 s, not live, fallback 15 s gives true.
    /// </summary>
    public static bool ExceedsDurationThreshold(TimeSpan duration, bool isLive, TimeSpan fallbackDuration)
        => duration >= LongEnoughDuration || !isLive && fallbackDuration >= FallbackDurationThreshold;

    /// <summary>
    /// The allowed difference is the larger of the relative tolerance times the longer span, or one
    /// second. For example, 100 s vs 104 s allows 5 s and gives true, while 10 s vs 11.5 s allows 1
    /// s and gives false.
    /// </summary>
    public static bool AreDurationsClose(TimeSpan left, TimeSpan right, double relativeTolerance = 0.05)
    {
        if (left <= TimeSpan.Zero || right <= TimeSpan.Zero) return false;
        if (!double.IsFinite(relativeTolerance) || relativeTolerance < 0) return false;

        var leftSeconds = left.TotalSeconds;
        var rightSeconds = right.TotalSeconds;
        var allowed = Math.Max(Math.Max(leftSeconds, rightSeconds) * relativeTolerance, 1.0);
        return Math.Abs(leftSeconds - rightSeconds) <= allowed;
    }

    /// Combine every signal the caller could gather into one verdict. With no usable
    /// evidence the verdict is <see cref="Undecided"/>.
    public static StreamClassification Decide(IEnumerable<RecordBase> evidence)
    {
        // Index advances for null items too, so each entry keeps its original position. Unstamped
        // evidence gets long.MinValue ticks and sorts before stamped evidence.
        var materialized = new List<EvidenceEntry>();
        var index = 0;
        // A null sequence is treated as empty and ends in Undecided.
        foreach (var item in evidence ?? [])
        {
            if (item is null) { index++; continue; }
            materialized.Add(new EvidenceEntry(
                item,
                item.ObservedAt?.UtcTicks ?? long.MinValue,
                index));
            index++;
        }

        if (materialized.Count is 0) return Undecided;

        var builder = new SignalCollector();
        // Playlists are handled as a group before the per-record switch because refresh detection
        // compares samples of the same playlist across time; the switch has no HlsPlaylist case.
        AddPlaylistSignals(materialized, builder);

        foreach (var item in materialized)
        {
            switch (item.Evidence)
            {
                case ManifestInfo manifest:
                    AddManifestSignals(manifest, item, builder);
                    break;
                case LifecycleState lifecycle:
                    AddLifecycleSignals(lifecycle, item, builder);
                    break;
                case FetchStatus status:
                    // A failed fetch adds a note only and never a signal, so it cannot tip the
                    // verdict.
                    builder.Notes.Add(status.StatusCode is { } code
                        ? "fetch failed (HTTP " + code.ToString(CultureInfo.InvariantCulture) + ")"
                        : !string.IsNullOrWhiteSpace(status.Detail)
                            ? "fetch failed (" + status.Detail.Trim() + ")"
                            : "fetch failed");
                    break;
                case LiveStreamInfo live:
                    AddLiveStreamSignals(live, item, builder);
                    break;
                case ResponseInfo response:
                    AddResponseSignals(response, item, builder);
                    break;
            }
        }

        // Segment analysis runs last because it reads HasLiveSignal and MaxTargetDurationSeconds,
        // which the earlier steps fill in.
        AddSegmentSignals(materialized, builder);

        return Resolve(builder);
    }

    private static void AddPlaylistSignals(
        List<EvidenceEntry> evidence,
        SignalCollector b)
    {
        var playlists = evidence.Where(e => e.Evidence is HlsPlaylist);
        // Playlists without a key are grouped together under the empty key.
        var byKey = playlists.GroupBy(e => ((HlsPlaylist)e.Evidence).PlaylistKey ?? string.Empty, StringComparer.Ordinal);

        foreach (var group in byKey)
        {
            var seen = new List<HlsPlaylist>();

            // Order samples by capture time (stable with playlist order for unstamped samples) so
            // that publication-progress checks compare the playlist across time.
            foreach (var entry in group.OrderBy(e => e.Ticks).ThenBy(e => e.Index))
            {
                var p = (HlsPlaylist)entry.Evidence;

                // The largest positive target duration over all playlists widens the plateau
                // tolerance in AddSegmentSignals.
                if (p.TargetDurationSeconds is { } t && t > 0)
                {
                    b.MaxTargetDurationSeconds = Math.Max(b.MaxTargetDurationSeconds ?? 0, t);
                }

                var label = DescribeSource(p.Source);

                // A master manifest yields only a note and is never added to seen, so it cannot
                // serve as a refresh baseline.
                if (p.IsMaster)
                {
                    b.Notes.Add(label + "master manifest");
                    continue;
                }

                // An ENDLIST tag or a VOD playlist type is a strong VOD signal. A positive total
                // of segment seconds also becomes the own duration.
                if (p.HasEndList || p.IsVodPlaylistType)
                {
                    b.AddSignal(PaddingMode.Option1, true,
                        SignalSource.Response,
                        entry,
                        label + (p.HasEndList ? "#EXT-X-ENDLIST" : "PLAYLIST-TYPE VOD"));
                    if (p.TotalSegmentSeconds is { } total && total > 0)
                    {
                        b.SetOwnDuration(TimeSpan.FromSeconds(total), entry);
                    }
                    continue;
                }

                // No endlist, not declared VOD: an earlier sample of the same playlist that this
                // one advanced past shows that publication is still in progress.
                var previous = seen.LastOrDefault(o => IsPlaylistRefresh(o, p));
                // previous is the most recent earlier sample that this one refreshes. Without one,
                // this is the first sight of the playlist, or it did not advance.
                if (previous is not null)
                {
                    var prevSeq = previous.MediaSequence ?? 0;
                    var curSeq = p.MediaSequence ?? 0;
                    // For example, sequence 10 then 12 reads "media sequence 10 to 12". With equal
                    // sequences the detail falls back to segment counts.
                    var seqDetail = curSeq > prevSeq
                        ? "media sequence " + prevSeq.ToString(CultureInfo.InvariantCulture) + " to " + curSeq.ToString(CultureInfo.InvariantCulture)
                        : "segment count " + previous.SegmentCount.ToString(CultureInfo.InvariantCulture) + " to " + p.SegmentCount.ToString(CultureInfo.InvariantCulture);
                    b.AddSignal(
                        PaddingMode.Option2,
                        true,
                        SignalSource.Response,
                        entry,
                        label + "advancing (" + seqDetail + ")");
                }
                else
                {
                    // A single unchanging snapshot without ENDLIST is only weak live evidence.
                    b.AddSignal(
                        PaddingMode.Option2,
                        false,
                        SignalSource.Response,
                        entry,
                        label + (p.IsEventPlaylistType ? "EVENT playlist" : "declares no #EXT-X-ENDLIST"));
                }
                seen.Add(p);
            }
        }
    }

    /// <summary>
    /// A missing media sequence counts as 0. A different sequence decides on its own, so 5 after 4
    /// is a refresh and 3 after 4 is not. Equal sequences need a higher segment count.
    /// </summary>
    private static bool IsPlaylistRefresh(HlsPlaylist previous, HlsPlaylist next)
    {
        var prevSequence = previous.MediaSequence ?? 0;
        var nextSequence = next.MediaSequence ?? 0;
        if (nextSequence != prevSequence) return nextSequence > prevSequence;
        return next.SegmentCount > previous.SegmentCount;
    }

    private static void AddManifestSignals(
        ManifestInfo manifest,
        EvidenceEntry entry,
        SignalCollector collector)
    {
        var type = manifest.MpdType?.Trim();
        TimeSpan? duration = manifest.PresentationDuration is { } presentation && presentation > TimeSpan.Zero
            ? presentation
            : null;
        var label = DescribeSource(manifest.Source);

        // A dynamic MPD returns before its duration is recorded, so a live DASH verdict never
        // carries a presentation duration.
        if (string.Equals(type, "dynamic", StringComparison.OrdinalIgnoreCase))
        {
            collector.AddSignal(PaddingMode.Option2, true, SignalSource.Response, entry, label + "DASH dynamic MPD");
            return;
        }

        // Only a positive presentation duration is recorded. It applies to static and untyped MPDs
        // alike.
        if (duration is not null) collector.SetOwnDuration(duration.Value, entry);

        if (string.Equals(type, "static", StringComparison.OrdinalIgnoreCase))
        {
            collector.AddSignal(PaddingMode.Option1, true, SignalSource.Response, entry, label + "DASH static MPD");
        }
        else if (duration is not null)
        {
            collector.AddSignal(PaddingMode.Option1, true, SignalSource.Response, entry, label + "DASH MPD with mediaPresentationDuration");
        }
        else
        {
            // An untyped MPD with no duration is only weak VOD evidence.
            collector.AddSignal(PaddingMode.Option1, false, SignalSource.Response, entry, label + "DASH MPD");
        }
    }

    /// <summary>
    /// Returns a label prefix ending in ": ", or an empty string for a blank source.
    /// </summary>
    private static string DescribeSource(string source) =>
        string.IsNullOrWhiteSpace(source) ? string.Empty : source.Trim() + ": ";

    private static void AddLifecycleSignals(
        LifecycleState lifecycle,
        EvidenceEntry item,
        SignalCollector b)
    {
        // kindLabel is used only in the default branch's note.
        var kindLabel = lifecycle.IsDash ? "DASH" : "media";

        switch (lifecycle.Lifecycle)
        {
            case EvteFen.Core.Models.StreamLifecycleKind.Vod:
                b.AddSignal(PaddingMode.Option1, true, SignalSource.Response, item,
                    lifecycle.IsDash ? "DASH Content-Type" : "video Content-Type");
                if (lifecycle.Duration is { } vodDuration && vodDuration > TimeSpan.Zero)
                {
                    b.SetOwnDuration(vodDuration, item);
                }
                break;

            case EvteFen.Core.Models.StreamLifecycleKind.Live:
                if (lifecycle.IsDash)
                {
                    b.AddSignal(PaddingMode.Option2, true, SignalSource.Response, item, "DASH Content-Type");
                }
                else
                {
                    b.AddSignal(PaddingMode.Option2, false, SignalSource.Response, item, "playlist Content-Type");
                }
                break;

            // An event lifecycle is weak live evidence regardless of IsDash.
            case EvteFen.Core.Models.StreamLifecycleKind.Event:
                b.AddSignal(PaddingMode.Option2, false, SignalSource.Response, item, "event playlist Content-Type");
                break;

            // An unknown lifecycle adds no signal, but a positive duration from the response still
            // becomes the own duration.
            default:
                b.Notes.Add(kindLabel + " response Content-Type");
                if (lifecycle.Duration is { } mediaDuration && mediaDuration > TimeSpan.Zero)
                {
                    b.SetOwnDuration(mediaDuration, item);
                }
                break;
        }
    }

    private static void AddLiveStreamSignals(
        LiveStreamInfo probe,
        EvidenceEntry item,
        SignalCollector b)
    {
        var label = string.IsNullOrWhiteSpace(probe.Source) ? "media probe" : probe.Source.Trim();
        var duration = probe.Duration is { } d && d > TimeSpan.Zero ? d : (TimeSpan?)null;
        // Trimming and lower-casing let variants such as " IS_LIVE " match the cases below.
        var normalizedLiveStatus = probe.LiveStatus?.Trim().ToLowerInvariant();

        switch (normalizedLiveStatus)
        {
            case "is_live":
                b.AddSignal(PaddingMode.Option2, true, SignalSource.Playlist, item, label + " reports is_live");
                break;

            case "post_live":
                // The underscored post_live status only adds a note; it adds no signal and records
                // no duration.
                b.Notes.Add(label + " reports post_live");
                break;

            case "was_live":
            case "was-live":
            case "post-live":
                // A probe that reports a finished live stream is strong VOD evidence, and its
                // positive duration becomes the extractor duration.
                b.AddSignal(PaddingMode.Option1, true, SignalSource.Playlist, item, label + " reports " + normalizedLiveStatus);
                if (duration is not null) b.SetExtractorDuration(duration.Value, item);
                break;

            // Keep old libraries/fixtures importable if they still emit the hyphenated spelling.

            default:
                // Without a recognized status, the nullable IsLive flag and the duration decide.
                // IsLive null with no duration adds nothing.
                if (probe.IsLive == true)
                {
                    b.AddSignal(PaddingMode.Option2, true, SignalSource.Playlist, item, label + " is_live");
                }
                else if (duration is not null)
                {
                    b.AddSignal(PaddingMode.Option1, true, SignalSource.Playlist, item,
                        probe.IsLive == false
                            ? label + " is_live false with duration " + FormatSeconds(duration.Value.TotalSeconds)
                            : label + " duration " + FormatSeconds(duration.Value.TotalSeconds));
                    b.SetExtractorDuration(duration.Value, item);
                }
                else if (probe.IsLive == false)
                {
                    b.AddSignal(PaddingMode.Option1, false, SignalSource.Playlist, item, label + " is_live false");
                }
                break;
        }
    }

    private static void AddResponseSignals(
        ResponseInfo response,
        EvidenceEntry item,
        SignalCollector b)
    {
        // ICY headers are strong live evidence and take precedence, so Content-Length is ignored
        // for that response.
        if (response.HasIcyHeaders)
        {
            b.AddSignal(PaddingMode.Option2, true, SignalSource.Response, item, "ICY response headers");
            return;
        }

        // A positive Content-Length on a non-playlist response counts as strong VOD evidence.
        if (!response.IsPlaylist && response.ContentLengthBytes is { } length && length > 0)
        {
            b.AddSignal(PaddingMode.Option1, true, SignalSource.Response, item, "direct media Content-Length " + length.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void AddSegmentSignals(
        List<EvidenceEntry> evidence,
        SignalCollector b)
    {
        // Ad-phase samples and those with NaN or non-positive durations are dropped. The rest are
        // ordered by capture time, then original position.
        var samples = evidence
            .Where(e => e.Evidence is PlaybackSample s && !s.AdPhase && !double.IsNaN(s.DurationSeconds) && s.DurationSeconds > 0)
            .OrderBy(e => e.Ticks)
            .ThenBy(e => e.Index)
            .ToList();
        if (samples.Count is 0)
        {
            if (evidence.Any(e => e.Evidence is PlaybackSample s && s.AdPhase))
            {
                b.Notes.Add("only ad-phase segment samples were seen");
            }
            return;
        }

        var lastEntry = samples[samples.Count - 1];
        var last = (PlaybackSample)lastEntry.Evidence;
        // Only samples from the same source as the latest sample are analyzed, so several
        // renditions are not mixed.
        var sameSource = samples
            .Where(e => string.Equals(((PlaybackSample)e.Evidence).SourceKey, last.SourceKey, StringComparison.Ordinal))
            .ToList();
        var lastDuration = NormalizeDuration(last.DurationSeconds);
        // An unbounded latest duration is strong live evidence and ends the analysis.
        if (double.IsPositiveInfinity(lastDuration))
        {
            b.AddSignal(PaddingMode.Option2, true, SignalSource.Segment, lastEntry, "segment duration is unbounded");
            return;
        }

        var growthSteps = 0;
        var largestGap = TimeSpan.Zero;
        double? previousDuration = null;
        DateTimeOffset? previousReadAt = null;
        // For example, durations 60, 60.5, 70 and 85 give 60.5 as unchanged, then growth of 9.5
        // and 15. That is two steps and a strong live signal.
        foreach (var entry in sameSource)
        {
            var sample = (PlaybackSample)entry.Evidence;
            var duration = NormalizeDuration(sample.DurationSeconds);
            // A non-finite duration breaks the chain, so no growth is measured across it.
            if (!double.IsFinite(duration))
            {
                previousDuration = null;
                previousReadAt = null;
                continue;
            }

            // An unchanged duration updates the comparison base but not the read time. The next
            // gap is then measured from the start of the plateau.
            if (previousDuration is { } unchanged && Math.Abs(duration - unchanged) <= SegmentToleranceSeconds)
            {
                previousDuration = duration;
                continue;
            }

            if (previousDuration is { } before
                && duration - before > SegmentToleranceSeconds
                && duration - before <= MaxSegmentGapSeconds)
            {
                growthSteps++;
                // A gap is recorded only when the read times move forward.
                if (previousReadAt is { } readAt && sample.ReadAt > readAt)
                {
                    largestGap = MaxSpan(largestGap, sample.ReadAt - readAt);
                }
            }

            previousDuration = duration;
            previousReadAt = sample.ReadAt;
        }

        if (growthSteps >= 2)
        {
            b.AddSignal(PaddingMode.Option2, true, SignalSource.Segment, lastEntry,
                "segment duration grew " + growthSteps.ToString(CultureInfo.InvariantCulture) + " times");
            return;
        }

        var plateauStart = lastEntry;
        var plateauCount = 0;
        // Walks backwards while durations stay within tolerance of the latest. For example, 120,
        // 120 and 120.4 give a plateau of three samples starting at the first.
        for (var i = sameSource.Count - 1; i >= 0; i--)
        {
            var duration = NormalizeDuration(((PlaybackSample)sameSource[i].Evidence).DurationSeconds);
            if (!double.IsFinite(duration) || Math.Abs(duration - lastDuration) > SegmentToleranceSeconds)
            {
                break;
            }
            plateauStart = sameSource[i];
            plateauCount++;
        }

        var plateauSpan = last.ReadAt - ((PlaybackSample)plateauStart.Evidence).ReadAt;
        var startedNearEnd = sameSource.Any(e => ((PlaybackSample)e.Evidence).StartedNearEnd);
        var liveContext = growthSteps > 0 || b.HasLiveSignal || startedNearEnd;

        // For example, a target duration of 6 s raises the tolerance to 9 s, live context raises
        // it to 12 s, and one growth step with a 20 s largest gap raises it to max(30, 40) = 40 s.
        var tolerance = BaseGapTolerance;
        if (b.MaxTargetDurationSeconds is { } target)
        {
            tolerance = MaxSpan(tolerance, TimeSpan.FromSeconds(target * 1.5));
        }
        if (liveContext)
        {
            tolerance = MaxSpan(tolerance, LiveGapTolerance);
        }
        if (growthSteps == 1)
        {
            tolerance = MaxSpan(tolerance, MaxSpan(SegmentGapTolerance, largestGap + largestGap));
        }

        // A VOD plateau needs at least two samples, a span that reaches the tolerance, and a
        // duration above 45 s.
        var stable = plateauCount >= 2 && plateauSpan >= tolerance && lastDuration > LongDurationSeconds;
        if (stable)
        {
            b.AddSignal(PaddingMode.Option1, true, SignalSource.Segment, lastEntry,
                $"segment duration stayed at {FormatSeconds(lastDuration)} for {FormatSeconds(plateauSpan.TotalSeconds)} of reads");
        }
        else if (growthSteps == 1)
        {
            b.AddSignal(PaddingMode.Option2, false, SignalSource.Segment, lastEntry, "segment duration grew once");
        }
        else
        {
            b.Notes.Add(lastDuration > LongDurationSeconds
                ? "segment duration " + FormatSeconds(lastDuration) + " did not hold long enough"
                : "segment duration " + FormatSeconds(lastDuration) + " is too short to prove VOD");
        }

        // A segment-derived duration is kept when the plateau held, or when the duration never
        // grew, even if no signal was added.
        if (stable || growthSteps == 0)
        {
            b.ElementDuration = TimeSpan.FromSeconds(lastDuration);
        }
    }

    private static StreamClassification Resolve(SignalCollector b)
    {
        var strong = b.Signals
            .Where(s => s.IsStrong)
            .ToList();
        // Signal kinds are only ever Option1 or Option2, so latest.Kind always names a decided
        // kind.
        if (strong.Count > 0)
        {
            // Strong signals: the highest-ranked source decides, and its most recent signal
            // supplies the verdict; signals of the other kind are listed as contradictions.
            var dominantSource = strong.Min(s => s.Source);
            var latest = strong
                .Where(s => s.Source == dominantSource)
                .OrderBy(s => s.Ticks)
                .ThenBy(s => s.Index)
                .Last();

            var reason = latest.Reason;
            // Contradictions list both strong and weak signals of the other kind, with duplicates
            // removed.
            var distinctContradictions = b.Signals
                .Where(s => s.Kind != latest.Kind)
                .Select(s => (s.IsStrong ? "strong " : "weak ") + DescribeKind(s.Kind) + " (" + s.Reason + ")")
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (distinctContradictions.Count > 0)
            {
                reason += "; contradicted by " + string.Join("; ", distinctContradictions);
            }

            return Create(latest.Kind, Direction.Option2, latest.Kind, b, reason);
        }

        // From here every signal is weak. Witnesses count distinct sources, so several weak
        // signals from one source count as one.
        var weakLive = b.Signals.Where(s => s.Kind == PaddingMode.Option2).ToList();
        var weakVod = b.Signals.Where(s => s.Kind == PaddingMode.Option1).ToList();

        var liveWitnesses = weakLive.Select(s => s.Source).Distinct().Count();
        var vodWitnesses = weakVod.Select(s => s.Source).Distinct().Count();

        var notes = b.Notes.Count > 0
            ? "; " + string.Join("; ", b.Notes.Distinct(StringComparer.Ordinal))
            : string.Empty;

        // Any weak disagreement across kinds leaves the verdict undecided with no lean.
        if (liveWitnesses > 0 && vodWitnesses > 0)
        {
            return Create(PaddingMode.Option0, Direction.Option0, PaddingMode.Option0, b,
                $"weak signals conflict (live: {JoinReasons(weakLive)}; VOD: {JoinReasons(weakVod)}){notes}");
        }

        // Two distinct sources agreeing give a decided kind at the middle confidence,
        // Direction.Option1.
        if (liveWitnesses >= 2)
        {
            return Create(PaddingMode.Option2, Direction.Option1, PaddingMode.Option2, b, JoinReasons(weakLive));
        }

        if (vodWitnesses >= 2)
        {
            return Create(PaddingMode.Option1, Direction.Option1, PaddingMode.Option1, b, JoinReasons(weakVod));
        }

        // A single source leaves the verdict undecided but records its lean for FallbackKind.
        if (liveWitnesses == 1)
        {
            return Create(PaddingMode.Option0, Direction.Option0, PaddingMode.Option2, b,
                "weak live lean (" + JoinReasons(weakLive) + ")" + notes);
        }

        if (vodWitnesses == 1)
        {
            return Create(PaddingMode.Option0, Direction.Option0, PaddingMode.Option1, b,
                "weak VOD lean (" + JoinReasons(weakVod) + ")" + notes);
        }

        return Create(PaddingMode.Option0, Direction.Option0, PaddingMode.Option0, b,
            notes.Length > 0 ? notes.Substring(2) : "no usable stream evidence");
    }

    private static StreamClassification Create(
        PaddingMode kind,
        Direction confidence,
        PaddingMode lean,
        SignalCollector b,
        string reason)
    {
        // A live verdict never carries a duration. Otherwise the own duration wins over the
        // extractor duration, which wins over the segment duration.
        TimeSpan? knownDuration = kind != PaddingMode.Option2
            ? b.OwnDuration ?? b.ExtractorDuration ?? b.ElementDuration
            : null;
        return new StreamClassification(
            kind,
            confidence,
            lean,
            knownDuration,
            DescribeKind(kind) + ": " + reason);
    }

    /// <summary>
    /// Duplicate reasons are removed so repeated samples do not repeat text.
    /// </summary>
    private static string JoinReasons(IEnumerable<Signal> signals)
        => string.Join(", ", signals.Select(s => s.Reason).Distinct(StringComparer.Ordinal));

    private static string DescribeKind(PaddingMode kind) => kind switch
    {
        PaddingMode.Option1 => "VOD",
        PaddingMode.Option2 => "Live",
        _ => "Undecided"
    };

    private static double NormalizeDuration(double durationSeconds)
        => durationSeconds >= MaxFiniteDurationSeconds ? double.PositiveInfinity : durationSeconds;

    private static TimeSpan MaxSpan(TimeSpan duration, TimeSpan requiredDuration)
        => duration >= requiredDuration ? duration : requiredDuration;

    /// <summary>
    /// For example, 12.34 is formatted as "12.3s".
    /// </summary>
    private static string FormatSeconds(double seconds) =>
        seconds.ToString("0.#", CultureInfo.InvariantCulture) + "s";

    /// <summary>
    /// Ticks and Index together give a stable time order; unstamped entries keep their input order.
    /// </summary>
    private readonly record struct EvidenceEntry(RecordBase Evidence, long Ticks, int Index);

    /// <summary>
    /// A signal keeps the ticks and index of its evidence so Resolve can pick the most recent one.
    /// </summary>
    private sealed record Signal(PaddingMode Kind, bool IsStrong, SignalSource Source, long Ticks, int Index, string Reason);

    private sealed class SignalCollector
    {
        /// <summary>
        /// The ticks start at long.MinValue so that even an unstamped entry sets the first
        /// duration. With &gt;=, a later entry with equal ticks replaces the earlier duration.
        /// </summary>
        private long ownDurationTicks = long.MinValue;
        private long extractorDurationTicks = long.MinValue;

        public List<Signal> Signals { get; } = new();

        public List<string> Notes { get; } = new();

        public double? MaxTargetDurationSeconds { get; set; }

        public TimeSpan? OwnDuration { get; private set; }

        public TimeSpan? ExtractorDuration { get; private set; }

        /// <summary>
        /// Set only by AddSegmentSignals; it ranks last when Create chooses a known duration.
        /// </summary>
        public TimeSpan? ElementDuration { get; set; }

        /// <summary>
        /// Counts weak as well as strong live signals, so a single weak one already gives segment
        /// analysis a live context.
        /// </summary>
        public bool HasLiveSignal => Signals.Any(s => s.Kind == PaddingMode.Option2);

        public void AddSignal(PaddingMode kind, bool isStrong, SignalSource source, EvidenceEntry entry, string reason)
        {
            Signals.Add(new Signal(kind, isStrong, source, entry.Ticks, entry.Index, reason));
        }

        public void SetOwnDuration(TimeSpan duration, EvidenceEntry entry)
        {
            if (entry.Ticks >= ownDurationTicks)
            {
                ownDurationTicks = entry.Ticks;
                OwnDuration = duration;
            }
        }

        public void SetExtractorDuration(TimeSpan duration, EvidenceEntry entry)
        {
            if (entry.Ticks >= extractorDurationTicks)
            {
                extractorDurationTicks = entry.Ticks;
                ExtractorDuration = duration;
            }
        }
    }

    /// <summary>
    /// The numeric order is the rank Resolve uses: the lowest value among strong signals decides.
    /// </summary>
    private enum SignalSource
    {
        Response = 0,
        Playlist = 1,
        Segment = 2,
    }
}
