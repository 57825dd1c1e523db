/*
 * Exercises the stream libraries: filter list parsing and rule conversion, stream detection from
 * URL, content type and size, HLS playlist parsing and VOD or live decisions, matching a playing
 * element to its source with a sticky choice, playback reports and tracking, playlist caching and
 * grouping, per-folder load counts, link labels, local address checks, filler cuts, time mapping
 * and watermark placement. Inputs are built inline, JSON through JsonDocument.Parse, and every
 * timestamp is an offset from the shared instant T0. The stateful types are driven by ordered
 * calls whose results depend on the earlier calls.
 */
using System.Text.Json;
using AdFilter;
using App.Layout;
using EvteFen.Core.Models;
using Playlists;
using Playlists2;

namespace EvteFen.Tests;

// Jobs of the 001 libraries that detect, classify and follow streams (AdFilter, Playlists,
// Playlists2, Streaming); the rules they rest on are grouped under each job.
public class StreamingLibraryTests
{
    /// <summary>
    /// A fixed UTC instant, so every timestamp is an offset from it and no result depends on the
    /// clock.
    /// </summary>
    private static readonly DateTimeOffset T0 = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact] // comments and blank lines never become rules (hidden separators)
    public void FilterListParser_SkipsCommentsAndHeaders()
    {
        // A ! comment, a bracketed header, an empty line and a line of spaces yield no filters and
        // are not counted as skipped either.
        var list = FilterListParser.ParseList("test", "! comment\n[Adblock Plus 2.0]\n\n   \n");
        Assert.Empty(list.NetworkFilters);
        Assert.Empty(list.CosmeticFilters);
        Assert.Equal(0, list.SkippedRules);
    }

    [Fact] // the rule cap writes no more entries than allowed and counts the rest (hidden JSON keys)
    public void RuleConverter_StopsAtTheRuleCap()
    {
        // A blocking rule, an @@ exception and a path pattern all parse as network filters.
        var rules = FilterListParser.ParseList("l", "||ads.example^\n@@||ads.example/ok^\n/banner/*\n").NetworkFilters;
        Assert.Equal(3, rules.Count);
        // With a cap of 1 one rule is written and the other two are counted as skipped; empty
        // input writes none.
        var capped = RuleConverter.ConvertToJson(rules, default, 1);
        Assert.Equal((1, 2), (capped.RuleCount, capped.SkippedRules));
        Assert.Equal(0, RuleConverter.ConvertToJson([], default).RuleCount);
    }

    [Fact]
    public void StreamDetector_TakesManifestsAndRefusesSegmentsAdsAndSmallFiles()
    {
        var rules = StreamDetectionRules.Default;
        // The uppercase .M3U8 extension is detected despite an octet-stream content type, and the
        // candidate's content length stays null although 900 was passed.
        var hls = StreamDetector.Detect("https://cdn.example/hls/master.M3U8", "application/octet-stream", 900, rules);
        Assert.True(hls.IsDetected);
        Assert.Equal(StreamKindNames.Hls, hls.Candidate!.StreamType);
        Assert.Null(hls.Candidate.ContentLengthBytes);

        // A .m4s segment is refused as a segment even at 10 MB and with a null content type; a
        // string that is not a URL gives InvalidUrl.
        Assert.Equal(StreamDetectionReasonCodes.IsSegment, StreamDetector.Detect("https://cdn.example/v/seg-1.m4s", null!, 10_000_000, rules).ReasonCode);
        Assert.Equal(StreamDetectionReasonCodes.InvalidUrl, StreamDetector.Detect("not a url", "video/mp4", null, rules).ReasonCode);
        // The same FLAC URL is refused as too small at 1000 bytes but accepted at 10,000,000, and
        // it comes out audio-only with no subtitles.
        Assert.Equal(StreamDetectionReasonCodes.TooSmall, StreamDetector.Detect("https://cdn.example/a/track.flac", "audio/flac", 1000, rules).ReasonCode);
        var audio = StreamDetector.Detect("https://cdn.example/a/track.flac", "audio/flac", 10_000_000, rules).Candidate!;
        Assert.Equal((true, false), (audio.IsAudioOnly, audio.HasSubtitles));
        // The /ads/ path outweighs a manifest URL and a DASH content type, and MatchedRule names
        // the keyword.
        var ad = StreamDetector.Detect("https://cdn.example/ads/spot.m3u8", "application/dash+xml", null, rules);
        Assert.Equal(StreamDetectionReasonCodes.Ad, ad.ReasonCode);
        Assert.Equal("path contains keyword /ads/", ad.MatchedRule);
        Assert.Equal("host (Option2)", StreamDetector.Detect("https://cdn.example/live/x.m3u8", null!, null, rules).MatchedRule);
        // A URL with no extension is detected from the HLS content type alone.
        Assert.True(StreamDetector.Detect("https://cdn.example/play/x", "application/x-mpegURL", null, rules).IsDetected);

        // IsLikelyStream accepts an /hls/ path even with text/plain and rejects a .m4s segment
        // even with a video type.
        Assert.True(StreamDetector.IsLikelyStream("https://x.example/hls/index", "text/plain"));
        Assert.False(StreamDetector.IsLikelyStream("https://x.example/v/seg.m4s", "video/mp4"));
        // The same chunk URL counts as an ad at 1000 bytes but not at 3 MiB, so here the size
        // decides.
        Assert.True(StreamDetector.IsAdUrl("https://x.example/media_1/chunk-3.m4a", 1000));
        Assert.False(StreamDetector.IsAdUrl("https://x.example/media_1/chunk-3.m4a", 3 * 1024 * 1024));
    }

    [Fact] // VOD or Live from a playlist with and without #EXT-X-ENDLIST
    public void HlsPlaylist_ParseAndDecideVodOrLive()
    {
        // Durations 6.0, 0 and 4.5 sum to 10.5, and the zero-length segment still counts among the
        // three.
        var vod = HlsPlaylist.Parse("#EXTM3U\n#EXT-X-TARGETDURATION:6\n#EXT-X-MEDIA-SEQUENCE:0\n#EXTINF:6.0,\na.ts\n#EXTINF:0,\nb.ts\n#EXTINF:4.5,\nc.ts\n#EXT-X-ENDLIST\n", T0)!;
        Assert.Equal((false, true, 3, 6.0, 10.5), (vod.IsMaster, vod.HasEndList, vod.SegmentCount, vod.TargetDurationSeconds!.Value, vod.TotalSegmentSeconds!.Value));
        // A leading byte order mark and CRLF line ends are accepted.
        var live = HlsPlaylist.Parse("\uFEFF#EXTM3U\r\n#EXT-X-MEDIA-SEQUENCE:1200\r\n#EXTINF:6,\r\nx.ts\r\n", T0)!;
        Assert.False(live.HasEndList);
        Assert.Equal(1200, live.MediaSequence);
        // A #EXT-X-STREAM-INF entry marks a master playlist; HTML gives null.
        Assert.True(HlsPlaylist.Parse("#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=1\nv.m3u8\n")!.IsMaster);
        Assert.Null(HlsPlaylist.Parse("<html></html>"));

        // One ended playlist decides VOD; two reads six seconds apart with the media sequence
        // moving from 1200 to 1201 decide Live; no reads give Unknown.
        Assert.Equal(StreamLifecycleKind.Vod, StreamClassification.Decide([vod]).ToLifecycleKind());
        Assert.Equal(StreamLifecycleKind.Live, StreamClassification.Decide([live, live with { MediaSequence = 1201, ObservedAt = T0.AddSeconds(6) }]).ToLifecycleKind());
        Assert.Equal(StreamLifecycleKind.Unknown, StreamClassification.Decide([]).ToLifecycleKind());
        // 4 seconds apart on 100 counts as close and 10 seconds does not, so the tolerance lies
        // between.
        Assert.True(StreamClassification.AreDurationsClose(TimeSpan.FromSeconds(100), TimeSpan.FromSeconds(104)));
        Assert.False(StreamClassification.AreDurationsClose(TimeSpan.FromSeconds(100), TimeSpan.FromSeconds(110)));
    }

    [Fact] // the element's own source decides; the sticky source survives an indecisive evaluation
    public void SourceMatcher_AndStickySelector()
    {
        StreamCandidate Candidate(string key, string url) => new(key, url, null!);
        var candidates = new[] { Candidate("a", "https://cdn.example/a/master.m3u8"), Candidate("b", "https://other.example/b/master.m3u8") };
        // The only load record is for the b folder on other.example.
        var loads = new[] { new FolderLoadStats("https://other.example/b/", 5, 0, T0) };

        // The playing element's source is a's URL, so a leads decisively although the loads come
        // from b's folder.
        var playing = SourceMatcher.EvaluateCandidates(candidates, loads, 720, "https://cdn.example/a/master.m3u8");
        Assert.True(playing.Decisive);
        Assert.Equal(["a"], playing.Leader!.Keys);
        Assert.Contains("decisive=True", SourceMatcher.Describe(playing));

        // With no candidates nothing is decisive, b's folder stays unmatched and the reason is
        // NoMatchingPlaylistReason.
        var none = SourceMatcher.EvaluateCandidates([], loads, null, string.Empty);
        Assert.False(none.Decisive);
        Assert.Equal(1, none.UnmatchedFolders);
        Assert.Equal(SourceMatcher.NoMatchingPlaylistReason, none.Reason);
        // A playlist at the host root does not claim every folder on that host.
        var root = SourceMatcher.EvaluateCandidates([Candidate("r", "https://other.example/master.m3u8")], loads, null, string.Empty);
        Assert.Equal((null, 1), (root.Leader, root.UnmatchedFolders));

        // Call order matters: a decisive result sets a; an indecisive one with a still present
        // keeps a and reports no change; a decisive result for b moves the choice; an indecisive
        // one with no keys present clears it and reports a change.
        var sticky = new StickySelector();
        Assert.True(sticky.ApplyEvaluation(playing, ["a"], T0));
        Assert.False(sticky.ApplyEvaluation(none, ["a"], T0.AddSeconds(1)));
        Assert.True(sticky.IsSticky("a"));
        var other = SourceMatcher.EvaluateCandidates(candidates, loads, 720, "https://other.example/b/master.m3u8");
        Assert.True(sticky.ApplyEvaluation(other, ["a", "b"], T0.AddSeconds(2)));
        Assert.True(sticky.IsSticky("b"));
        Assert.True(sticky.ApplyEvaluation(none, [], T0.AddSeconds(3)));
        Assert.False(sticky.IsSticky("b"));
    }

    [Fact]
    public void PlaybackSnapshot_ParsesAReportAndDropsBadFields()
    {
        // The producer value makes the report accepted; the source has a trailing space, the
        // advance is given as a string, and the segment starts include a negative value.
        var report = PlaybackSnapshot.FromJson(JsonDocument.Parse("""
            { "producer": "evtefen-playback", "topLevel": true, "source": "https://v.example/a.m3u8 ",
              "paused": false, "advancedSeconds": "3.5", "videoWidth": 1280, "videoHeight": 720,
              "visibleWidth": 640, "visibleHeight": 360, "event": "playing", "elementKey": "x1",
              "youtube": { "videoId": "abcdefghijk" },
              "segments": [ { "prefix": "https://v.example/seg/", "starts": [ 900, -1, 20 ] } ] }
            """).RootElement)!;
        Assert.Equal(Framing.Direct, report.SourceKind);
        // The trailing space is trimmed, the string "3.5" counts as advancing playback, the
        // elementKey x1 comes out null, the video id is kept, and starts 900, −1 and 20 become
        // ages 20 ms then 900 ms without the −1.
        Assert.Equal("https://v.example/a.m3u8", report.SourceUrl);
        Assert.True(report.IsAdvancingPlayback);
        Assert.Null(report.ElementKey);
        Assert.Equal("abcdefghijk", report.YoutubeVideoId);
        Assert.Equal([TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(900)], report.SegmentLoads.Single().Ages);
        // Any other producer value gives null.
        Assert.Null(PlaybackSnapshot.FromJson(JsonDocument.Parse("""{ "producer": "someone" }""").RootElement));
        // Whitespace only gives null, and longer text is cut to the limit.
        Assert.Null(PlaybackSnapshot.LimitLength("  ", 4));
        Assert.Equal("abcd", PlaybackSnapshot.LimitLength("abcdef", 4));
    }

    [Fact]
    public void PlaybackTracker_FollowsTheMainElementPlaying()
    {
        var tracker = new PlaybackTracker();
        var report = PlaybackSnapshot.FromJson(JsonDocument.Parse("""
            { "producer": "evtefen-playback", "topLevel": true, "source": "https://v.example/a.m3u8",
              "paused": false, "advancedSeconds": 5, "isVideo": true, "visibleWidth": 640, "visibleHeight": 360 }
            """).RootElement)!;
        // The first report, advancing and with a visible video element, starts content playing;
        // the same report marked paused a second later stops it.
        var change = tracker.Observe(report, T0);
        Assert.True(change.ContentPlayingStarted);
        Assert.True(tracker.IsContentPlaying);
        var stopped = tracker.Observe(report with { Paused = true }, T0.AddSeconds(1));
        Assert.True(stopped.ContentPlayingStopped);
    }

    [Fact]
    public void StreamPlaylist_ReadsAndCachesPlaylistReads()
    {
        // Parses the JSON and reads its root as a StreamPlaylist.
        StreamPlaylist Read(string json) => StreamPlaylist.FromJsonElement(JsonDocument.Parse(json).RootElement);
        var master = Read("""
            { "kind": "lifecycled", "playlist": "page read", "url": "https://v.example/m.m3u8", "isMaster": true, "segmentCount": 0,
              "streams": [ { "url": "https://v.example/720.m3u8", "height": 720 }, { "url": "https://V.example/720.m3u8" }, { "url": "https://v.example/a.m3u8", "isAudio": true } ] }
            """);
        // Three streams give two variants, with heights 720 and null.
        Assert.Equal([720, null], master.Variants.Select(v => v.Height));
        // A truncated read and an unknown kind both give null.
        Assert.Null(Read("""{ "kind": "lifecycled", "playlist": "page read", "url": "https://v.example/x.m3u8", "truncated": true, "segmentCount": 3 }"""));
        Assert.Null(Read("""{ "kind": "other" }"""));

        var open = Read("""{ "kind": "lifecycled", "playlist": "page read", "url": "https://v.example/720.m3u8", "segmentCount": 3, "mediaSequence": 10 }""");
        var ended = Read("""{ "kind": "lifecycled", "playlist": "page read", "url": "https://v.example/720.m3u8", "segmentCount": 4, "mediaSequence": 10, "endList": true }""");
        // Record order matters: the master is stored, the open media playlist is a first read, an
        // identical re-read a second later is not stored, and the read with endList reports that
        // it became ended.
        var cache = new PlaylistCache();
        Assert.True(cache.Record(master, T0).Stored);
        Assert.True(cache.Record(open, T0).IsFirstRead);
        Assert.False(cache.Record(open, T0.AddSeconds(1)).Stored);
        Assert.True(cache.Record(ended, T0.AddSeconds(2)).BecameEnded);
        // Since the master listed 720.m3u8, the cache links it back to m.m3u8, and the snapshot
        // reports that master.
        Assert.Equal(["https://v.example/m.m3u8"], cache.FindVariantParents("https://v.example/720.m3u8"));
        Assert.Equal("https://v.example/m.m3u8", cache.Snapshot().Single().MasterUrl);
    }

    [Fact] // lifecycle and duration are taken over inside a related group; a conflict is refused
    public void PlaylistRelator_FillsLifecycleAndDurationAcrossAGroup()
    {
        // The page lists m with its variants 720 and 480.
        var page = new StreamPageListing("https://v.example/m.m3u8", ["https://v.example/720.m3u8", "https://v.example/480.m3u8"]);
        // 720 is Unknown with no duration, so it takes m's VOD lifecycle and 600 seconds; m needs
        // nothing, leaving a single entry.
        var result = PlaylistRelator.Resolve(
        [
            new("m", "https://v.example/m.m3u8", null, false, StreamLifecycleKind.Vod, TimeSpan.FromSeconds(600)),
            new("720", "https://v.example/720.m3u8", null, false, StreamLifecycleKind.Unknown, null),
        ], [page]);
        var entry = Assert.Single(result.RecordEntries);
        Assert.Equal(("720", StreamLifecycleKind.Vod, TimeSpan.FromSeconds(600)), (entry.Key, entry.Lifecycle!.Value, entry.Duration!.Value));

        // 480 says Live while m says VOD, so the group is refused; empty records return the shared
        // None result even with a null page list.
        var conflict = PlaylistRelator.Resolve(
        [
            new("m", "https://v.example/m.m3u8", null, false, StreamLifecycleKind.Vod, null),
            new("480", "https://v.example/480.m3u8", null, false, StreamLifecycleKind.Live, null),
        ], [page]);
        Assert.Single(conflict.Refusals);
        Assert.Same(StreamSourceIdentityResult.None, PlaylistRelator.Resolve([], null!));
    }

    [Fact]
    public void LoadTracker_CountsPageAndEngineLoadsPerFolder()
    {
        var tracker = new LoadTracker();
        // The folder is lowercased and loses its query and file name but keeps the trailing slash.
        var folder = LoadTracker.GetFolder("https://v.example/Seg/1.ts?x=1");
        Assert.Equal("https://v.example/seg/", folder);
        // Three page loads and one engine load, all inside the window from T0 − 1 s to T0 + 4 s,
        // give an expected count of 3.
        tracker.RecordPageLoads(folder, "frame", [T0, T0.AddSeconds(1), T0.AddSeconds(2)], T0.AddSeconds(2));
        tracker.RecordEngineLoad(folder, T0.AddSeconds(3), "frame");
        var stats = Assert.Single(tracker.QueryStats(T0.AddSeconds(-1), T0.AddSeconds(4)));
        Assert.Equal(3, stats.Loads);
        // Reset removes every folder.
        tracker.Reset();
        Assert.Equal(0, tracker.FolderCount);
    }

    [Fact] // links are read and labelled on their input alone (patterns hidden)
    public void UrlParser_ReadsLinksAndShortLabels()
    {
        Assert.Equal("tiktok.com", UrlParser.ParseLink("https://www.tiktok.com/@x/video/123")!.SiteName);
        Assert.Equal("example.com/a/very/long/path/\u2026", UrlParser.ToShortLabel(new Uri("https://www.example.com/a/very/long/path/that/goes/on"), 30));
    }

    [Fact]
    public void LocalAddressChecker_KnowsPrivateAndLocalHosts()
    {
        Assert.True(LocalAddressChecker.IsPrivateUri(new Uri("http://10.1.2.3/")));
        Assert.True(LocalAddressChecker.IsPrivateUri(new Uri("http://[fd00::1]/")));
        Assert.True(LocalAddressChecker.IsPrivateUri(new Uri("http://printer/")));
        Assert.True(LocalAddressChecker.IsPrivateAddress(System.Net.IPAddress.Parse("100.64.0.1")));
        Assert.False(LocalAddressChecker.IsPrivateAddress(System.Net.IPAddress.Parse("172.32.0.1")));
        Assert.False(LocalAddressChecker.IsPrivateUri(new Uri("https://93.184.216.34/")));
    }

    [Fact]
    public void CutPlanner_CutsFillerWords()
    {
        // Only "umm," at index 1 is a filler: the trailing comma does not stop the match, and the
        // single letter "m" is not taken.
        TimedWord[] words = [new(0, 0.5, "So"), new(0.6, 1.0, "umm,"), new(1.1, 1.5, "hello"), new(1.6, 2.0, "m")];
        var fillers = CutPlanner.FindFillerIndices(words, "en");
        Assert.Equal([1], fillers);
        // The cut covers at least the filler's 0.6–1.0 and no more than the gaps to its
        // neighbours, 0.5–1.1.
        var cuts = CutPlanner.BuildCuts(words, fillers.ToHashSet(), new Segment(0, 2));
        var cut = Assert.Single(cuts);
        Assert.InRange(cut.Start, 0.5, 0.6);
        Assert.InRange(cut.End, 1.0, 1.1);
        // The segments kept around the cuts in 0–2 add up to exactly 2 minus the cut length.
        Assert.Equal(2 - CutPlanner.TotalLength(cuts), CutPlanner.TotalLength(CutPlanner.KeepSegments(new Segment(0, 2), cuts, null)!), 6);
    }

    [Fact]
    public void TimeMap_MapsPositionsAcrossEdits()
    {
        // Clips 0–5 placed at 0 and 10–15 placed at 5: 2 maps to 2, 12 maps to 12 − 10 + 5 = 7,
        // and 7 falls in the removed gap, giving null.
        var map = TimeMap.FromClips([new SampleTriple(0, 5, 0), new SampleTriple(10, 15, 5)], 0);
        Assert.Equal(2, map.MapTime(2));
        Assert.Equal(7, map.MapTime(12));
        Assert.Null(map.MapTime(7));
        // A single clip placed at 3 maps 0 to 3; no clips give TimeMap.None.
        Assert.Equal(3, TimeMap.FromClips([new SampleTriple(0, 5, 3)], 0).MapTime(0));
        Assert.Equal(TimeMap.None, TimeMap.FromClips([], 0));
    }

    [Fact]
    public void WatermarkFrame_FitsOnTheCanvasAndFormatsTheOverlay()
    {
        // Fitted to 16:9 the expected width is 0.8 / (0.8 × 16/9) = 0.5625, Left becomes 1 − Width
        // so the frame ends at the right edge, and Top becomes 0.
        var fitted = new WatermarkFrame("logo.png", 0.9, -1, 0.8, 1.5, 1).FitWithin(16d / 9);
        Assert.Equal(0.8 / (0.8 * 16 / 9), fitted.Width, 6);
        Assert.Equal(1 - fitted.Width, fitted.Left, 6);
        Assert.Equal(0, fitted.Top);
        // At 1920 wide, width 0.1 scales to 192 pixels with −2 letting the height follow the
        // aspect ratio as an even number, and opacity 0.5 becomes the alpha multiplier.
        Assert.Equal("scale=192:-2,format=yuva420p,colorchannelmixer=aa=0.5", (fitted with { Width = 0.1, Opacity = 0.5 }).FormatOverlay(1920, 1080));
    }
}
