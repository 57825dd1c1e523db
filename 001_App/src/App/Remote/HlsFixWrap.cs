/*
 * Builds text pieces for a media pipeline and reads back its transport stream. FilterBuilder and
 * ScaleFilters assemble filtergraph fragments from string-table pieces, numbers and caller labels.
 * Every number is formatted with the invariant culture, so decimals never pick up a locale comma.
 * StreamTargets holds the fixed quality ladder, derives capture geometry from probed source sizes,
 * and checks and assembles publish URLs. TransportStreamParser is stateful: it learns the program
 * map pid from PAT packets and then the video pid from PMT packets, so it reports random-access
 * points only after both tables have been fed in that order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Strings;

namespace App.Remote;

public static class FilterBuilder
{
    public const string SelectSceneSource = "streamselect@scene";
    public const string MusicVolumeSource = "volume@music";
    public const string MicVolumeSource = "volume@micscene";

    public static string BuildCountdownOverlay(
        int imageInput,
        string label,
        int width,
        int height,
        int baseInput,
        string countdownFont,
        double countdownSeconds,
        int countdownOpacityPercent,
        string filter = "drawtext",
        string countdownXExpression = "(w-tw)/2")
    {
        // The image input fragment carries the target size twice. The countdown text is chained in
        // only when the check below passes, and the base input and output label always come last.
        var filters = string.Create(
            CultureInfo.InvariantCulture,
            $"{StringTable.StringEntry811()}{imageInput}{StringTable.StringEntry1403()}{width}{StringTable.StringEntry731()}{height}{StringTable.StringEntry1404()}{width}{StringTable.StringEntry731()}{height}{StringTable.StringEntry1405()}");
        // The overlay needs a non-null font and a positive duration; zero or negative seconds
        // leave just the image and base fragments. countdownFont is passed in as
        // BuildTextOverlayFilter's text argument.
        if (countdownFont is not null && countdownSeconds > 0)
        {
            filters += StringTable.StringEntry1406() + BuildTextOverlayFilter(countdownFont, countdownSeconds, height, countdownOpacityPercent, filter, countdownXExpression);
        }

        return filters + string.Create(
            CultureInfo.InvariantCulture,
            $"{StringTable.StringEntry1407()}{baseInput}{StringTable.StringEntry811()}{label}{StringTable.StringEntry1408()}");
    }

    public static string BuildLetterboxFilter(string input, int imageInput, string label, int width, int height, int option)
    {
        // Blur size is an eighth of the frame, made even by /2*2 and at least 16. Width 1280 gives
        // 160; width 100 gives 12, which is raised to 16.
        var blurWidth = Math.Max(16, width / 8 / 2 * 2);
        var blurHeight = Math.Max(16, height / 8 / 2 * 2);
        // Three chained fragments share the label: the input at blur size and then target size,
        // the image input at target size, and a last fragment that joins both using option and
        // names the label output.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{StringTable.StringEntry811()}{input}{StringTable.StringEntry1409()}{blurWidth}{StringTable.StringEntry731()}{blurHeight}{StringTable.StringEntry1410()}{width}{StringTable.StringEntry731()}{height}{StringTable.StringEntry1411()}{label}{StringTable.StringEntry1412()}" +
            $"{StringTable.StringEntry811()}{imageInput}{StringTable.StringEntry1403()}{width}{StringTable.StringEntry731()}{height}{StringTable.StringEntry1404()}{width}{StringTable.StringEntry731()}{height}{StringTable.StringEntry1413()}{label}{StringTable.StringEntry1414()}" +
            $"{StringTable.StringEntry811()}{label}{StringTable.StringEntry1415()}{label}{StringTable.StringEntry1416()}{option}{StringTable.StringEntry811()}{label}{StringTable.StringEntry1408()}");
    }

    public static string BuildTextOverlayFilter(
        string text,
        double seconds,
        int height,
        int opacityPercent,
        string filter = "drawtext",
        string horizontalExpression = "(w-tw)/2")
    {
        // Seconds are written with an invariant-culture format, so 2.5 never becomes 2,5 on
        // comma-decimal systems. The timing text is inserted twice below.
        var timing = string.Create(
            CultureInfo.InvariantCulture,
            $"{StringTable.StringEntry1417()}{seconds.ToString(StringTable.StringEntry1389(), CultureInfo.InvariantCulture)}{StringTable.StringEntry1418()}");
        // Text size is one ninth of the frame height with a floor of 12. Height 720 gives 80;
        // height 90 gives 10, which is raised to 12.
        var size = Math.Max(12, height / 9);
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{filter}{StringTable.StringEntry1419()}{text}{StringTable.StringEntry1420()}{size}{StringTable.StringEntry1421()}{horizontalExpression}{StringTable.StringEntry1422()}{opacityPercent}{StringTable.StringEntry731()}" +
            $"{StringTable.StringEntry1423()}{timing}{StringTable.StringEntry1424()}{timing}{StringTable.StringEntry1425()}{seconds.ToString(StringTable.StringEntry1389(), CultureInfo.InvariantCulture)}{StringTable.StringEntry1426()}");
    }

    public static string BuildFadeFilter(string source, double start, double duration)
    {
        // The duration piece is built once and used twice in the fade-in fragment.
        var fade = string.Create(
            CultureInfo.InvariantCulture,
            $"{StringTable.StringEntry1427()}{duration.ToString(StringTable.StringEntry1389(), CultureInfo.InvariantCulture)}{StringTable.StringEntry1418()}");
        // Negative starts are clamped to 0, so a start of -2.5 is written as 0. The second
        // fragment below uses the same source and the same clamped start.
        var fadeIn = string.Create(
            CultureInfo.InvariantCulture,
            $"{StringTable.StringEntry1125()}{source}{StringTable.StringEntry37()}{Math.Max(0d, start).ToString(StringTable.StringEntry1402(), CultureInfo.InvariantCulture)}{StringTable.StringEntry1428()}{fade}{StringTable.StringEntry1429()}{fade}{StringTable.StringEntry1430()}");
        return fadeIn + string.Create(
            CultureInfo.InvariantCulture,
            $"{StringTable.StringEntry1125()}{source}{StringTable.StringEntry37()}{Math.Max(0d, start).ToString(StringTable.StringEntry1402(), CultureInfo.InvariantCulture)}{StringTable.StringEntry1431()}{duration.ToString(StringTable.StringEntry1389(), CultureInfo.InvariantCulture)}{StringTable.StringEntry1432()}");
    }

    public static string BuildConcatFilter(IReadOnlyList<string> inputs, int selectedIndex, string label)
    {
        // A single input takes the short path. Any other count, zero included, takes the
        // multi-input path. There Math.Clamp(selectedIndex, 0, Count - 1) needs at least one
        // input, because a max below the min makes it throw.
        if (inputs.Count != 1)
        {
            var wrapped = string.Concat(inputs.Select(static input => StringTable.StringEntry811() + input + StringTable.StringEntry1408()));
            // Each input is wrapped on its own, then the count and the clamped index follow. With
            // three inputs, index 5 becomes 2 and -1 becomes 0.
            return wrapped + string.Create(
                CultureInfo.InvariantCulture,
                $"{StringTable.StringEntry1433()}{StringTable.StringEntry1434()}{inputs.Count}{StringTable.StringEntry1435()}{Math.Clamp(selectedIndex, 0, inputs.Count - 1)}{StringTable.StringEntry811()}{label}{StringTable.StringEntry1408()}");
        }

        return $"{StringTable.StringEntry811()}{inputs[0]}{StringTable.StringEntry1436()}{label}{StringTable.StringEntry1408()}";
    }

    /// <summary>
    /// Uses the same fixed table entry that BuildConcatFilter writes in its multi-input fragment,
    /// with an integer level and a start clamped at zero.
    /// </summary>
    public static string BuildVolumeFilter(int level, double start) => string.Create(
        CultureInfo.InvariantCulture,
        $"{StringTable.StringEntry1125()}{StringTable.StringEntry1433()}{StringTable.StringEntry37()}{Math.Max(0d, start).ToString(StringTable.StringEntry1402(), CultureInfo.InvariantCulture)}{StringTable.StringEntry1437()}{level}{StringTable.StringEntry728()}");

    /// <summary>
    /// Both ends are clamped at zero on their own, and start and end are written with different
    /// table formats.
    /// </summary>
    public static string BuildRangeFilter(string source, double start, double end) => string.Create(
        CultureInfo.InvariantCulture,
        $"{StringTable.StringEntry1125()}{source}{StringTable.StringEntry37()}{Math.Max(0d, start).ToString(StringTable.StringEntry1402(), CultureInfo.InvariantCulture)}{StringTable.StringEntry1438()}{Math.Max(0d, end).ToString(StringTable.StringEntry1389(), CultureInfo.InvariantCulture)}{StringTable.StringEntry728()}");
}

public static class ScaleFilters
{
    /// <summary>
    /// Only FitToHeight selects the fit branch in BuildScaleFilter. Any other value, FitToWidth
    /// included, takes the branch with blur sizes.
    /// </summary>
    public const int FitToWidth = 0;
    public const int FitToHeight = 1;

    /// <summary>
    /// Upright frame for a rung: the first item is the rung height and the second is its 16:9
    /// extension, both even. The 720 rung gives (720, 1280). BuildScaleFilter takes the first item,
    /// named Height, as the frame width.
    /// </summary>
    public static (int Height, int VideoWidth) GetUprightSize(VideoQuality quality) => (quality.Height / 2 * 2, quality.Height * 16 / 9 / 2 * 2);

    public static string BuildScaleFilter(string input, string label, int mode, int width, int height, (int Height, int VideoWidth) upright)
    {
        var (frameWidth, frameHeight) = upright;
        if (mode == FitToHeight)
        {
            // Keeps the frame's aspect at the source height, capped at the source width and made
            // even. A 1920x1080 source in a 720x1280 frame gives 1080*720/1280 = 607.5, which
            // rounds to 608.
            var fittedWidth = Math.Min(width, (int)Math.Round((double)height * frameWidth / frameHeight)) / 2 * 2;
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{StringTable.StringEntry811()}{input}{StringTable.StringEntry1439()}{fittedWidth}{StringTable.StringEntry731()}{height}{StringTable.StringEntry1440()}{fittedWidth}{StringTable.StringEntry1441()}{frameWidth}{StringTable.StringEntry731()}{frameHeight}{StringTable.StringEntry1442()}{label}{StringTable.StringEntry1408()}");
        }

        // Source height scaled to the frame width, made even and at least 2. A 1920x1080 source in
        // a 720-wide frame gives 405, trimmed to 404.
        var scaledHeight = Math.Max(2, (int)Math.Round((double)frameWidth * height / width) / 2 * 2);
        // Same eighth-of-frame, even, at-least-16 rule as BuildLetterboxFilter; a 720x1280 frame
        // gives 90x160.
        var blurWidth = Math.Max(16, frameWidth / 8 / 2 * 2);
        var blurHeight = Math.Max(16, frameHeight / 8 / 2 * 2);
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{StringTable.StringEntry811()}{input}{StringTable.StringEntry1443()}{label}{StringTable.StringEntry1444()}{label}{StringTable.StringEntry1445()}" +
            $"{StringTable.StringEntry811()}{label}{StringTable.StringEntry1446()}{blurWidth}{StringTable.StringEntry731()}{blurHeight}{StringTable.StringEntry1447()}{blurWidth}{StringTable.StringEntry731()}{blurHeight}{StringTable.StringEntry1448()}{frameWidth}{StringTable.StringEntry731()}{frameHeight}{StringTable.StringEntry1411()}{label}{StringTable.StringEntry1412()}" +
            $"{StringTable.StringEntry811()}{label}{StringTable.StringEntry1449()}{frameWidth}{StringTable.StringEntry731()}{scaledHeight}{StringTable.StringEntry1450()}{label}{StringTable.StringEntry1414()}" +
            $"{StringTable.StringEntry811()}{label}{StringTable.StringEntry1415()}{label}{StringTable.StringEntry1451()}{label}{StringTable.StringEntry1408()}");
    }
}

/// <summary>
/// A rung of the quality ladder.
/// </summary>
/// <param name="Height">Capture height in pixels; the frame is 16:9, so the width is Height * 16/9.</param>
/// <param name="Fps">Capture frames per second.</param>
/// <param name="VideoKbps">Video bitrate in kbps.</param>
public sealed record VideoQuality(int Height, int Fps, int VideoKbps);

public static class StreamTargets
{
    public const int AudioKbps = 160;
    public const double KeyframeSeconds = 2;
    private const string TwitchIngest = "rtmps://ingest.global-contribute.live-video.net/app/";
    private const string YouTubeIngest = "rtmps://a.rtmps.youtube.com:443/live2/";

    /// <summary>
    /// Rungs ascend from index 0 to 2. GetQuality clamps into this range, so rung -1 gives 720p30
    /// and rung 9 gives 1080p60.
    /// </summary>
    public static IReadOnlyList<VideoQuality> Qualities { get; } =
    [
        new(720, 30, 3000),
        new(1080, 30, 4500),
        new(1080, 60, 6000)
    ];

    public static VideoQuality GetQuality(int rung) => Qualities[Math.Clamp(rung, 0, Qualities.Count - 1)];

    public static string? BuildUrl(Detail destination, string text, string key, bool twitchTheme = false)
    {
        // Null text becomes empty before trimming, so the key checks below never see null.
        var typed = (text ?? string.Empty).Trim();
        switch (destination)
        {
            // The first two destination groups need the typed text to be a valid stream key and
            // return null otherwise. Only the first group can take the twitchTheme suffix.
            case Detail.Option0:
                return IsValidStreamKey(typed) ? StringTable.StringEntry1456() + typed + (twitchTheme ? StringTable.StringEntry1457() : string.Empty) : null;
            case Detail.Option1:
            case Detail.Option4:
                return IsValidStreamKey(typed) ? StringTable.StringEntry1458() + typed : null;
            default:
                // Every other destination passes key as the address and the typed text as the
                // query.
                return BuildPublishUrl(key, typed);
        }
    }

    /// <summary>
    /// Accepts 8 to 200 characters of ASCII letters, digits, underscore or hyphen. A 7-character
    /// key, a space or an accented letter fails. The value must be non-null.
    /// </summary>
    public static bool IsValidStreamKey(string value)
    {
        var length = value.Length;
        return length is >= 8 and <= 200 && value.All(static ch =>
            ch is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-');
    }

    public static string? BuildPublishUrl(string address, string query)
    {
        var root = (address ?? string.Empty).Trim();
        var parameters = (query ?? string.Empty).Trim();
        // Returns null for a non-absolute address, a scheme other than the three table entries, an
        // empty host, any whitespace inside the trimmed address, or whitespace or control
        // characters in the parameters.
        if (!Uri.TryCreate(root, UriKind.Absolute, out var uri)
            || !(uri.Scheme == StringTable.StringEntry1459() || uri.Scheme == StringTable.StringEntry1460() || uri.Scheme == StringTable.StringEntry1461())
            || string.IsNullOrEmpty(uri.Host)
            || root.Any(char.IsWhiteSpace)
            || parameters.Any(static ch => char.IsWhiteSpace(ch) || char.IsControl(ch)))
        {
            return null;
        }

        // With the placeholder token present, the escaped parameters replace every occurrence.
        // Empty parameters give null rather than an address with the token left in.
        if (root.Contains(StringTable.StringEntry1462(), StringComparison.Ordinal))
        {
            return parameters.Length == 0 ? null : root.Replace(StringTable.StringEntry1462(), Uri.EscapeDataString(parameters), StringComparison.Ordinal);
        }

        // Without the placeholder, empty parameters return the address as given.
        if (parameters.Length == 0)
        {
            return root;
        }

        // For the third scheme, parameters go in once under a query key. If the key text is
        // already present the address is returned unchanged; otherwise one of two separators is
        // picked by whether the address already has '?'.
        if (uri.Scheme == StringTable.StringEntry1461())
        {
            return root.Contains(StringTable.StringEntry1463(), StringComparison.Ordinal)
                ? root
                : root + (root.Contains('?') ? StringTable.StringEntry1465() : StringTable.StringEntry1464()) + StringTable.StringEntry1463() + Uri.EscapeDataString(parameters);
        }

        // Other schemes append the raw parameters after trailing slashes are trimmed, so one or
        // several trailing slashes become a single separator.
        return root.TrimEnd('/') + StringTable.StringEntry73() + parameters;
    }

    // Scheme, host and non-default port of a URL for display
    public static string NormalizeHost(string destination) => Uri.TryCreate(destination, UriKind.Absolute, out var uri)
        ? uri.Scheme + StringTable.StringEntry1233() + uri.Host + (uri.IsDefaultPort ? string.Empty : StringTable.StringEntry731() + uri.Port)
        : StringTable.StringEntry1466();

    // Capture geometry from probed source dimensions: fitted inside the rung (never upscaled), sized to the 16:9 frame, trimmed to even sizes;
    // unknown dimensions take the rung's own geometry
    public static (int Width, int Height) FitResolution(int width, int height, VideoQuality quality)
    {
        if (width <= 0 || height <= 0)
        {
            return (quality.Height * 16 / 9 / 2 * 2, quality.Height); // unknown dimensions: the rung's own 16:9 geometry
        }

        // Never upscales: a 640x480 source on the 1080 rung keeps 640x480.
        var sourceHeight = Math.Min(quality.Height, height);
        var sourceWidth = (int)Math.Round(width * (double)sourceHeight / height);
        var frameWidth = quality.Height * 16 / 9;
        // On the 720 rung, with frame width 1280, a 1920x1080 source scales to exactly 1280x720. A
        // width up to 1292 is within 1% and snaps to 1280 with the height kept. A 2560x1080 source
        // gives 1707, so the height shrinks to round(720*1280/1707) = 540, giving 1280x540.
        if (sourceWidth > frameWidth && sourceWidth <= frameWidth * 1.01)
        {
            sourceWidth = frameWidth; // within 1% of the 16:9 frame width: snap to it
        }
        else if (sourceWidth > frameWidth)
        {
            sourceHeight = (int)Math.Round(sourceHeight * frameWidth / (double)sourceWidth);
            sourceWidth = frameWidth;
        }

        return (Math.Max(2, sourceWidth / 2 * 2), Math.Max(2, sourceHeight / 2 * 2));
    }
}

/// <summary>
/// Passive observer of an MPEG-TS packet stream: caches the last PAT/PMT packets and reports video packets that are random-access points.
/// </summary>
public sealed class TransportStreamParser
{
    public const int PacketSize = 188;
    private const byte SyncByte = 0x47; // MPEG-2 TS sync byte
    /// <summary>
    /// Both stay -1 until learned. Real pids are non-negative 13-bit values, so Feed's PMT and
    /// video checks cannot match before a PAT and then a PMT have been read.
    /// </summary>
    private int programMapPid = -1;
    private int videoPid = -1;

    public byte[]? LastPat { get; private set; } // last PAT packet (program association: points at the program map)

    public byte[]? LastPmt { get; private set; } // last PMT packet (program map: names the video pid)

    public int VideoPid => videoPid;

    /// <summary>
    /// 13-bit pid from the low five bits of byte 1 and all of byte 2; bytes 0x1F, 0xFF give 8191.
    /// </summary>
    public static int GetPid(ReadOnlySpan<byte> packet) => ((packet[1] & 0x1f) << 8) | packet[2];

    // Payload unit start indicator
    public static bool IsPayloadStart(ReadOnlySpan<byte> packet) => (packet[1] & 0x40) != 0;

    /// <summary>
    /// Feeds one MPEG-TS packet; true when it starts a video unit flagged as a random-access point.
    /// </summary>
    public bool Feed(ReadOnlySpan<byte> packet)
    {
        if (packet.Length != PacketSize || packet[0] != SyncByte)
        {
            return false;
        }

        var pid = GetPid(packet);
        // Pid 0 carries the PAT. Only packets that start a section are cached and parsed;
        // continuation packets go on to the later checks.
        if (pid == 0 && IsPayloadStart(packet))
        {
            // ToArray copies the packet, so the cache does not depend on the caller's buffer.
            LastPat = packet.ToArray();
            this.ReadProgramAssociation(packet);
            return false;
        }

        // Matches only after ReadProgramAssociation has set programMapPid. A later PAT naming
        // another pid moves this check to that pid.
        if (pid == programMapPid && IsPayloadStart(packet))
        {
            LastPmt = packet.ToArray();
            this.ReadProgramMap(packet);
            return false;
        }

        // A random-access point needs the learned video pid, a unit start and the indicator flag
        // in the adaptation field.
        return pid == videoPid && IsPayloadStart(packet) && HasRandomAccessIndicator(packet);
    }

    // Random access indicator set
    public static bool HasRandomAccessIndicator(ReadOnlySpan<byte> packet) => ((packet[0x03] >> 4 & 0x03) is 0x02 or 0x03) && packet[0x04] > 0 && (packet[0x05] & 0x40) != 0;

    // Payload offset of a unit (PAT or PMT) that starts in this packet, or -1
    private static int GetPayloadOffset(ReadOnlySpan<byte> packet)
    {
        // Start after the 4-byte header. Adaptation field control 2 or 3 means an adaptation field
        // follows, so its length byte and that many bytes are skipped.
        var offset = 0x04;
        if ((packet[0x03] >> 4 & 0x03) is 0x02 or 0x03)
        {
            offset += 1 + packet[0x04]; // skip adaptation field
        }

        if (offset >= packet.Length)
        {
            return -1;
        }

        // The pointer field counts the bytes before the section starts. With no adaptation field
        // and pointer 0, the section begins at offset 5. Either skip landing past the packet end
        // gives -1.
        offset += 1 + packet[offset]; // skip pointer field
        return offset >= packet.Length ? -1 : offset;
    }

    // Tracks the program map pid from the PAT
    private void ReadProgramAssociation(ReadOnlySpan<byte> packet)
    {
        var offset = GetPayloadOffset(packet);
        if (offset >= 0 && offset + 8 <= packet.Length)
        {
            // Section length is 12 bits. The end leaves out the trailing 4-byte CRC and is clamped
            // to this packet, so only entries inside one packet are read. Length 13 gives an end
            // of offset+12, which leaves room for one entry at offset+8.
            var sectionLength = ((packet[offset + 0x01] & 0x0f) << 8) | packet[offset + 0x02];
            var ackSection = Math.Min(packet.Length, offset + 0x03 + sectionLength - 0x04);
            var ackOffset = offset + 0x08;

            while (ackOffset + 0x04 <= ackSection)
            {
                var ackProgram = (packet[ackOffset] << 8) | packet[ackOffset + 1];
                // Program number 0 points at network information, not a program map, so it is
                // skipped. The first non-zero program wins and later ones are ignored.
                if (ackProgram != 0)
                {
                    programMapPid = ((packet[ackOffset + 0x02] & 0x1f) << 8) | packet[ackOffset + 0x03];
                    break;
                }

                ackOffset += 0x04;
            }
        }
    }

    // Finds the video pid in the PMT
    private void ReadProgramMap(ReadOnlySpan<byte> packet)
    {
        var offset = GetPayloadOffset(packet);
        if (offset < 0 || offset + 0x0c > packet.Length)
        {
            return;
        }

        var sectionLength = ((packet[offset + 0x01] & 0x0f) << 8) | packet[offset + 0x02];
        // The stream list starts 12 bytes into the section, after program_info_length bytes of
        // program descriptors.
        var programInfoLength = ((packet[offset + 0x0a] & 0x0f) << 8) | packet[offset + 0x0b];
        var sectionEnd = Math.Min(packet.Length, offset + 0x03 + sectionLength - 0x04);
        var streamOffset = offset + 0x0c + programInfoLength;
        // Each entry is 5 bytes plus its ES info length. The first H.264 or H.265 stream sets the
        // video pid; if none is found, videoPid keeps its earlier value.
        while (streamOffset + 0x05 <= sectionEnd)
        {
            var streamType = packet[streamOffset];
            var elementaryPid = ((packet[streamOffset + 0x01] & 0x1f) << 8) | packet[streamOffset + 0x02];
            var esInfoLength = ((packet[streamOffset + 0x03] & 0x0f) << 8) | packet[streamOffset + 0x04];

            switch (streamType)
            {
                case 0x1b or 0x24: // H.264 or H.265 elementary stream: the program's video

                    videoPid = elementaryPid;

                    return;

                default:

                    streamOffset += 0x05 + esInfoLength;

                    break;
            }
        }
    }

    /// <summary>
    /// Diagnostic text with both learned pids, where -1 means not yet learned.
    /// </summary>
    public override string ToString() => new System.Text.StringBuilder().Append(StringTable.StringEntry1467()).Append(programMapPid).Append(StringTable.StringEntry1468()).Append(videoPid).ToString();
}
