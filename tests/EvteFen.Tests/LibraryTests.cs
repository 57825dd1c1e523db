/*
 * Checks one helper at a time from the ad-filter, layout, model-fit, remote and playlist libraries
 * with fixed inputs: tab link tracking, quality and address parsing, resampling, zoom and bitrate
 * planning, names and versions. Each test builds its own objects and shares no state with the
 * others.
 */
using AdFilter;
using App.Layout;
using App.ModelFit;
using App.Remote;
using Playlists;

namespace EvteFen.Tests;

// One short test a job of the 001 libraries, then the rules they rest on.
public class LibraryTests
{
    [Fact]
    public void OpenerTracker_FlagsLeavingTheSiteOnlyInsideTheTimeout()
    {
        // Within a second of recording the opener, a move to another site is flagged but a
        // subdomain of the opener's site is not; after an intended address is set, that address
        // with other host case and a fragment passes; three seconds on, nothing is flagged.
        var tracker = new OpenerTracker();
        var now = DateTimeOffset.UtcNow;
        tracker.RecordOpener("tab", new Uri("https://www.site.example/a"), new Uri("https://cdn.site.example/b"), now);
        Assert.True(tracker.IsUnexpectedNavigation("tab", new Uri("https://other.example/"), now.AddSeconds(1)));
        Assert.False(tracker.IsUnexpectedNavigation("tab", new Uri("https://m.site.example/"), now.AddSeconds(1)));
        tracker.SetIntendedUrl("tab", new Uri("https://other.example/page?x=1"));
        Assert.False(tracker.IsUnexpectedNavigation("tab", new Uri("https://OTHER.example/page?x=1#f"), now.AddSeconds(1)));
        Assert.False(tracker.IsUnexpectedNavigation("tab", new Uri("https://evil.example/"), now.AddSeconds(3)));
    }

    [Fact]
    public void QualityParser_ReadsHeightFromItagAndSummarises()
    {
        // The height from the itag outranks the explicit 720; text that is no address has no
        // height, and width and height parameters alone give 1080.
        var info = QualityParser.ParseQualityInfo("https://video.example/play?itag=137&height=720");
        Assert.Equal(1080, info.VideoHeight);
        Assert.Contains("1080p", QualityParser.FormatSummary(info));
        Assert.Null(QualityParser.ParseQualityInfo("not a url").VideoHeight);
        Assert.Equal(1080, QualityParser.ParseQualityInfo("https://video.example/play?width=1920&height=1080").VideoHeight);
    }

    [Fact]
    public void UrlClassifier_KnowsTikTokHostsAndRootPages()
    {
        // A host with a trailing dot still counts as known; a user path is a root page, while a
        // Search path and the bare host are not.
        Assert.True(UrlClassifier.IsKnownHost("www.tiktok.com."));
        Assert.True(UrlClassifier.IsKnownHost("tiktok.example"));
        Assert.False(UrlClassifier.IsKnownHost("example.com"));
        Assert.Equal(Resolution.Option3, UrlClassifier.ClassifyText("https://www.tiktok.com/clips.twitch.tv/x"));
        Assert.Equal(Resolution.Option1, UrlClassifier.ClassifyText("https://www.tiktok.com/foryou"));
        Assert.Equal(Resolution.Option2, UrlClassifier.ClassifyText("https://mirror.example/@someone"));
        Assert.Equal(Resolution.Option0, UrlClassifier.ClassifyText("ftp://www.tiktok.com/@someone"));
        Assert.True(RootLinkMatcher.IsRootPage(new Uri("https://discord/someone/")));
        Assert.False(RootLinkMatcher.IsRootPage(new Uri("https://discord/Search")));
        Assert.False(RootLinkMatcher.IsRootPage(new Uri("https://discord/")));
    }

    [Fact]
    public void AudioResampling_HalvesTheLengthAtRatioTwo()
    {
        var stretch = new AudioResampling(1, 2.0);
        var input = Enumerable.Range(0, 48_000).Select(i => (float)Math.Sin(i * 2 * Math.PI * 440 / 48_000) * 0.5f).ToArray();
        // One second of tone at 48 kHz; Complete marks the end of input so the rest can be
        // drained, the loop stops on Done or an empty read, and ratio 2 leaves about 24,000
        // samples.
        stretch.Push(input);
        stretch.Complete();
        var buffer = new float[4096];
        long produced = 0;
        while (!stretch.Done)
        {
            int read = stretch.Pull(buffer);
            if (read == 0) break;
            produced += read;
        }
        Assert.InRange(produced, 23_000, 25_000);
        Assert.Throws<ArgumentOutOfRangeException>(() => new AudioResampling(1, 8.0));
    }

    [Fact]
    public void ZoomPlanner_ClampsWindowAndRampsInAndOut()
    {
        // A 0.1 s segment at 9.8 s in a 10 s clip widens to 9–10 s with its zoom of 9 cut to 5;
        // one 2–6 s segment ramps 1 to 2, holds, and returns to 1.
        var segment = ZoomPlanner.NormalizeSegment(new ZoomSegment(9.8, 9.9, 9, []), 10);
        Assert.Equal((9.0, 10.0, 5.0), (segment.Start, segment.End, segment.Zoom));
        var track = ZoomPlanner.BuildKeyframes([new ZoomSegment(2, 6, 2, [])], 10)!;
        Assert.Equal(new[] { 1.0, 2.0, 2.0, 1.0 }, track.Keyframes.Select(k => k.Zoom));
        Assert.Null(ZoomPlanner.BuildKeyframes([], 10));
    }

    [Fact]
    public void BitrateCalculator_SplitsTheBudget()
    {
        // Video 704 plus audio 64 is 768; the 720 height comes only without a cap; too small a
        // budget gives null; scaling 1000 by 8 of 10 million gives 760, below the plain
        // proportion's 800.
        Assert.Equal(new EncodeSettings(704, 64, 720), BitrateCalculator.VideoSettings(10_000_000, 100, null));
        Assert.Equal(new EncodeSettings(704, 64, null), BitrateCalculator.VideoSettings(10_000_000, 100, 480));
        Assert.Null(BitrateCalculator.VideoSettings(100_000, 100, null));
        Assert.Equal(760, BitrateCalculator.ScaleBitrate(1000, 8_000_000, 10_000_000));
    }

    [Fact]
    public void PlainNamesAndHttpAddresses()
    {
        Assert.True(PlainNameValidator.IsPlainName("notes.txt"));
        Assert.False(PlainNameValidator.IsPlainName(".."));
        Assert.False(PlainNameValidator.IsPlainName("a/b"));
        Assert.True(HttpUris.IsHttpUri(new Uri("HTTPS://example.com")));
        Assert.False(HttpUris.IsHttpUri(new Uri("relative", UriKind.Relative)));
    }

    [Fact]
    public void VersionComparer_OrdersDottedAndPreReleaseVersions()
    {
        // Parts compare as numbers, so 10 beats 9 and rc.10 beats rc.2; a release beats its
        // pre-release, trailing zero parts add nothing, and a leading v stops 2 from beating 1.0.
        Assert.True(VersionComparer.IsNewerThan("1.2.10", "1.2.9"));
        Assert.True(VersionComparer.IsNewerThan("1.0", "1.0-beta"));
        Assert.True(VersionComparer.IsNewerThan("1.0-rc.10", "1.0-rc.2"));
        Assert.False(VersionComparer.IsNewerThan("1.2.0.0", "1.2"));
        Assert.False(VersionComparer.IsNewerThan("v2", "1.0"));
    }
}
