/*
 * Decodes one JSON record about an observed HLS or DASH playlist into an immutable record, or
 * yields null when the body is not marked "lifecycled" or lacks a usable URL. FromJsonElement
 * reads fields through the small Read helpers at the bottom, clamps each number into a fixed
 * range, and then takes one of two branches: DASH keeps the manifest type and duration, and HLS
 * keeps either master variants or the media-playlist position. A decoded record can become a
 * snapshot through ToPlaylistSnapshot, be compared with a later reading through MatchesContent, or
 * be reduced to a space-joined key through ToPlaylistText. NormalizeUrl supplies the default
 * snapshot key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Xml;
using AdFilter;
using App.Strings;
using Playlists2;
using Streaming;
using EvteFen.Core.Models;

namespace Playlists;

/// <summary>
/// One media playlist observed in a page: the stream-level read that carries
/// broadcast lifecycle.
/// </summary>
public sealed record StreamPlaylist
{
    /// <summary>
    /// Scope tag passed into every snapshot that ToPlaylistSnapshot builds, for both DASH and HLS.
    /// </summary>
    public const string PlaylistReadScope = "evtefen-playlist-read";
    public const int MaxUrlLength = 2048;
    public const int MaxVariants = 32;
    public const int MaxSegmentCount = 200_000;
    /// <summary>
    /// This is 2^53 − 1, the largest integer a JavaScript number holds exactly; ParseMediaSequence
    /// rejects sequences above it.
    /// </summary>
    public const long MaxSafeInteger = 9_007_199_254_740_991L;
    public const double MaxTargetDurationSeconds = 3600d;
    /// <summary>
    /// 2,592,000 seconds is 30 days; it caps both the HLS playlist span and the DASH presentation
    /// duration.
    /// </summary>
    public const double MaxTotalSegmentSeconds = 2_592_000d;
    public const string PageReadMarker = "page read";
    private const int MaxIsoDurationLength = 64;
    /// <summary>
    /// ParseVariants stops after this many array items even when fewer than MaxVariants were
    /// accepted, so a list of invalid or duplicate entries is not walked to its end.
    /// </summary>
    private const int MaxVariantsScanned = 64;
    private const int MaxVideoHeight = 16384;

    /// <summary>
    /// Query keys whose purely numeric values IsNumericQueryParameter treats as route slots; lookup
    /// ignores case.
    /// </summary>
    private static readonly HashSet<string> KnownRouteLeadingKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.ahe(),
        StringTable.ahF(),
        StringTable.ahf(),
        StringTable.ahG(),
        StringTable.ahg(),
        StringTable.ahH(),
        StringTable.ahh(),
        StringTable.ahI(),
        StringTable.ahi(),
        StringTable.ahJ(),
        StringTable.ahj(),
        StringTable.ahK(),
    };

    public required string Url { get; init; }

    public bool IsDash { get; init; }

    public bool IsTopFrame { get; init; }

    public string FrameUrl { get; init; }

    public string Channel { get; init; }

    public bool IsMaster { get; init; }

    /// <summary>
    /// Always false for a master or a truncated playlist, whatever the record claims.
    /// </summary>
    public bool HasEndList { get; init; }

    public string PlaylistType { get; init; }

    public long? MediaSequence { get; init; }

    public int SegmentCount { get; init; }

    public double? TargetDurationSeconds { get; init; }

    public double? TotalSegmentSeconds { get; init; }

    /// <summary>
    /// Truncated media playlists that are not VOD are rejected during decoding, so a surviving
    /// truncated record is either a master or a VOD playlist.
    /// </summary>
    public bool Truncated { get; init; }

    public IReadOnlyList<StreamPlaylistVariant> Variants { get; init; } = [];

    public string MpdType { get; init; }

    public TimeSpan? PresentationDuration { get; init; }

    /// <summary>
    /// Whether the record reports a lifecycle at all: DASH always does, HLS
    /// only for a single-rendition playlist.
    /// </summary>
    public bool CarriesLifecycle => IsDash || !IsMaster;

    /// <summary>
    /// Ended means an end-list tag or a VOD type; masters and DASH records are never ended or open.
    /// </summary>
    public bool IsEndedHlsPlaylist =>
        !IsDash && !IsMaster && (HasEndList ||
            string.Equals(PlaylistType, "VOD", StringComparison.Ordinal));

    public bool IsOpenHlsPlaylist =>
        !IsDash && !IsMaster && !IsEndedHlsPlaylist;

    /// <summary>
    /// Decodes one record body, or returns <see langword="null"/> when it is not
    /// a recognised lifecycled playlist.
    /// </summary>
    public static StreamPlaylist FromJsonElement(JsonElement element)
    {
        // Anything other than a JSON object whose "kind" is exactly "lifecycled" yields null.
        if (element.ValueKind != JsonValueKind.Object
            || !string.Equals(ReadString(element, "kind"), "lifecycled", StringComparison.Ordinal))
        {
            return null;
        }
        var url = BoundedText.TrimmedOrNull(ReadString(element, "url"), MaxUrlLength);
        var playlist = ReadString(element, "playlist");
        // "seen" marks a DASH manifest and "page read" an HLS playlist; any other value rejects
        // the record.
        if (url is null || (playlist != "seen" && playlist != "page read"))
        {
            return null;
        }

        // Only "audio" or "video" is kept as the channel; any other value becomes null.
        var channel = ReadString(element, "variant");
        var entry = new StreamPlaylist
        {
            Url = url,
            IsDash = playlist == "seen",
            IsTopFrame = ReadBool(element, "isTopFrame") ?? false,
            FrameUrl = BoundedText.TrimmedOrNull(ReadString(element, "frameUrl"), MaxUrlLength),
            Channel = channel is "audio" or "video" ? channel : null,
        };

        if (entry.IsDash)
        {
            // The type is lowercased before the check, so "Dynamic" is kept as "dynamic"; unknown
            // types become null.
            var mpdType = ReadString(element, "mpdType")?.Trim().ToLowerInvariant();
            return entry with
            {
                MpdType = mpdType is "static" or "dynamic" ? mpdType : null,
                PresentationDuration = ParseIsoDuration(ReadString(element, "presentationDuration")),
            };
        }
        var segmentCount = ReadCount(element, "segmentCount");
        // A master claim counts only when the segment count is zero; a "master" carrying segments
        // is decoded as a media playlist.
        var isMaster = ReadBool(element, "isMaster") == true && segmentCount == 0;
        var truncated = ReadBool(element, "truncated") == true;

        var playlistType = ReadString(element, "mediaKind")?.Trim().ToUpperInvariant();
        playlistType = playlistType is "VOD" or "EVENT" ? playlistType : null;

        // Rejects a truncated media playlist unless it is VOD, so such a listing survives only as
        // a master or as VOD.
        if (truncated && !isMaster && playlistType != "VOD")
        {
            return null;
        }

        // An end-list tag is ignored on truncated playlists and masters.
        var hasEndList = !isMaster && !truncated && ReadBool(element, "endList") == true;
        // Target duration is kept only when finite and in (0, 3600], so 6 stays 6 while 0 or 4000
        // becomes null; the span needs (0, 2,592,000] and is dropped when truncated.
        var targetDuration = ReadNumber(element, "targetDuration");
        var totalSeconds = ReadNumber(element, "playlistSpanSeconds");
        // Master records carry no type, sequence or durations, and only masters get a variant
        // list.
        return entry with
        {
            IsMaster = isMaster,
            HasEndList = hasEndList,
            PlaylistType = isMaster ? null : playlistType,
            MediaSequence = isMaster ? null : ParseMediaSequence(element),
            SegmentCount = segmentCount,
            TargetDurationSeconds = !isMaster && targetDuration is { } target &&
                double.IsFinite(target) && target > 0d && target <= MaxTargetDurationSeconds
                    ? target
                    : null,
            TotalSegmentSeconds = !isMaster && !truncated && totalSeconds is { } total &&
                double.IsFinite(total) && total > 0d && total <= MaxTotalSegmentSeconds
                    ? total
                    : null,
            Truncated = truncated,
            Variants = isMaster ? ParseVariants(element) : [],
        };
    }

    /// <summary>
    /// The URL up to its path, keeping only the query parameters that are
    /// neither filtered by prefix nor numeric route slots.
    /// </summary>
    public static string NormalizeUrl(string url)
    {
        // Blank, overlong or non-absolute URLs yield null.
        var trimmed = BoundedText.TrimmedOrNull(url, MaxUrlLength);
        if (trimmed == null || !Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            return null;
        }

        var query = uri.Query;
        // A query of "" or just "?" keeps nothing; otherwise pieces split on '&' are dropped when
        // empty (as from "&&"), when they start with the table prefix (ignoring case) or when they
        // are numeric route slots, and survivors keep their order.
        var kept = query.Length <= 1
            ? new List<string>()
            : query.Substring(1)
                .Split('&')
                .Where(static part => part.Length > 0 &&
                    !part.StartsWith(StringTable.Text4163(), StringComparison.OrdinalIgnoreCase) &&
                    !IsNumericQueryParameter(part))
                .ToList();
        // GetLeftPart(Path) drops both query and fragment; '?' is added back only when some
        // parameter survived.
        return uri.GetLeftPart(UriPartial.Path) + (kept.Count > 0 ? "?" + string.Join('&', kept) : string.Empty);
    }

    internal static bool IsNumericQueryParameter(string pair)
    {
        // The key must be non-empty and listed, and the value non-empty and at most 24 characters.
        var eq = pair.IndexOf('=');
        if (eq <= 0 || eq == pair.Length - 1 || pair.Length - eq - 1 > 24
            || !KnownRouteLeadingKeys.Contains(pair[..eq]))
        {
            return false;
        }
        // A whole number or a fractional one, and nothing else.
        var value = pair.AsSpan(eq + 1);
        // At most one dot is allowed, and not at either end: "12" and "1.5" pass, while ".5",
        // "5.", "1.2.3" and "-1" fail.
        var dot = false;
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c == '.' && !dot && i > 0 && i < value.Length - 1)
            {
                dot = true;
            }
            else if (!char.IsAsciiDigit(c))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// DASH becomes a ManifestInfo. HLS becomes an HlsPlaylist keyed by playlistKey or else the
    /// normalized URL, which is null when Url does not parse as absolute. Truncated and Variants
    /// are not carried into either snapshot.
    /// </summary>
    public RecordBase ToPlaylistSnapshot(DateTimeOffset observedAt, string playlistKey = null)
    {
        if (IsDash)
        {
            return new ManifestInfo(
                MpdType,
                PresentationDuration,
                observedAt,
                PlaylistReadScope);
        }

        return new HlsPlaylist(
            IsMaster,
            HasEndList,
            PlaylistType,
            MediaSequence,
            SegmentCount,
            TargetDurationSeconds,
            TotalSegmentSeconds,
            observedAt,
            playlistKey ?? NormalizeUrl(Url),
            PlaylistReadScope);
    }

    /// <summary>
    /// True when <paramref name="other"/> reports the same playlist position:
    /// coverage, retention tags and variant identity.
    /// </summary>
    public bool MatchesContent(StreamPlaylist other)
    {
        // Url, FrameUrl, Channel and IsTopFrame are not compared, so the same content seen from
        // different frames still matches; durations match within a millisecond via SameSeconds.
        if (other is null ||
            other.IsDash != IsDash ||
            other.IsMaster != IsMaster ||
            other.HasEndList != HasEndList ||
            other.Truncated != Truncated ||
            !string.Equals(other.PlaylistType, PlaylistType, StringComparison.Ordinal) ||
            other.MediaSequence != MediaSequence ||
            other.SegmentCount != SegmentCount ||
            !SameSeconds(other.TargetDurationSeconds, TargetDurationSeconds) ||
            !SameSeconds(other.TotalSegmentSeconds, TotalSegmentSeconds) ||
            !string.Equals(other.MpdType, MpdType, StringComparison.Ordinal) ||
            other.PresentationDuration != PresentationDuration ||
            other.Variants.Count != Variants.Count)
        {
            return false;
        }

        for (var index = 0; index < Variants.Count; index++)
        {
            // Order-sensitive: reordered variants are not the same coverage.
            if (other.Variants[index] != Variants[index])
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Space-joined coverage key for the playlist.
    /// </summary>
    public string ToPlaylistText()
    {
        // DASH key: the "seen" marker, the retention type and a duration slot whose label comes
        // from the string table; a missing type or duration reads "absent".
        if (IsDash)
        {
            return string.Join(
                ' ',
                "seen",
                "retention=" + (MpdType ?? "absent"),
                StringTable.aHn() + FormatSeconds(PresentationDuration?.TotalSeconds));
        }

        if (IsMaster)
        {
            // Distinct video heights in descending order, skipping audio and unknown heights;
            // heights 720, 1080 and 720 give "1080,720".
            var mediaKeyParts = string.Join(
                ',',
                Variants
                    .Where(static variant => !variant.IsAudio && variant.Height is > 0)
                    .Select(static variant => variant.Height!.Value)
                    .Distinct()
                    .OrderByDescending(static height => height)
                    .Select(static height => height.ToString(CultureInfo.InvariantCulture)));
            // Example: three video variants and one audio variant give "variants:v1 masters=3
            // audio=1 media=1080,720".
            return string.Join(
                ' ',
                "variants:v1",
                "masters=" +
                    Variants.Count(static variant => !variant.IsAudio).ToString(CultureInfo.InvariantCulture),
                "audio=" +
                    Variants.Count(static variant => variant.IsAudio).ToString(CultureInfo.InvariantCulture),
                "media=" + (mediaKeyParts.Length > 0 ? mediaKeyParts : "absent"));
        }

        // Example: "hls:open retention=EVENT end=0 sequence=42 segments=6 target=6 span=36
        // truncated=0".
        return string.Join(
            ' ',
            IsEndedHlsPlaylist ? "hls:ended" : "hls:open",
            "retention=" + (PlaylistType ?? "absent"),
            "end=" + (HasEndList ? "1" : "0"),
            "sequence=" + (MediaSequence?.ToString(CultureInfo.InvariantCulture) ?? "absent"),
            "segments=" + SegmentCount.ToString(CultureInfo.InvariantCulture),
            "target=" + FormatSeconds(TargetDurationSeconds),
            "span=" + FormatSeconds(TotalSegmentSeconds),
            "truncated=" + (Truncated ? "1" : "0"));
    }

    private static IReadOnlyList<StreamPlaylistVariant> ParseVariants(JsonElement element)
    {
        // A missing or non-array "streams" property gives an empty list.
        if (!element.TryGetProperty("streams", out var streams) || streams.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var variants = new List<StreamPlaylistVariant>();
        var scanned = 0;
        foreach (var item in streams.EnumerateArray())
        {
            // The accepted-count limit is checked before the scan counter is bumped; either limit
            // ends the loop.
            if (variants.Count >= MaxVariants)
            {
                break;
            }
            // Every item counts toward the scan limit, including non-objects, entries without a
            // URL and duplicates.
            if (scanned++ >= MaxVariantsScanned)
            {
                break;
            }
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            var url = BoundedText.TrimmedOrNull(ReadString(item, "url"), MaxUrlLength);
            // Duplicate URLs, compared ignoring case, are skipped so the first occurrence wins.
            if (url == null ||
                variants.Any(variant => string.Equals(variant.Url, url, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            // Height is kept in [1, 16384] and rounded, so 719.6 gives 720; 0.5, NaN or 20000
            // gives null.
            var height = ReadNumber(item, "height");
            variants.Add(new StreamPlaylistVariant(
                Url: url,
                Height: height is { } value && double.IsFinite(value) && value >= 1d && value <= MaxVideoHeight
                    ? (int)Math.Round(value)
                    : null,
                IsAudio: ReadBool(item, "isAudio") == true));
        }
        return variants;
    }

    /// <summary>
    /// A media sequence integer, or <see langword="null"/> when absent,
    /// non-integral, negative or beyond the exact range of a JavaScript number.
    /// </summary>
    private static long? ParseMediaSequence(JsonElement element)
    {
        // The value must be an integral JSON number fitting in a long: 1.5 fails TryGetInt64, and
        // -1 or 2^53 are out of range.
        if (!element.TryGetProperty("mediaSequence", out var property) ||
            property.ValueKind != JsonValueKind.Number ||
            !property.TryGetInt64(out var sequence) ||
            sequence is < 0 or > MaxSafeInteger)
        {
            return null;
        }

        return sequence;
    }

    /// <summary>A playlist-position count: non-negative and bounded.</summary>
    private static int ReadCount(JsonElement element, string name)
    {
        // Missing, non-finite, zero or negative values give 0; others are floored and capped, so
        // 12.9 gives 12 and 1e9 gives 200,000.
        var number = ReadNumber(element, name);
        if (number is not { } count || !double.IsFinite(count) || count <= 0d)
        {
            return 0;
        }

        return (int)Math.Min(Math.Floor(count), MaxSegmentCount);
    }

    /// <summary>
    /// An ISO-8601 duration as a bounded <see cref="TimeSpan"/>, or
    /// <see langword="null"/> when absent, malformed, non-positive, or
    /// too long.
    /// </summary>
    private static TimeSpan? ParseIsoDuration(string text)
    {
        // Blank text or text over 64 characters is rejected before parsing.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxIsoDurationLength)
        {
            return null;
        }

        try
        {
            // XmlConvert reads the xs:duration form, so "PT1H30M" is 90 minutes; "PT0S" is
            // rejected as non-positive, and malformed text throws and is caught below.
            var duration = XmlConvert.ToTimeSpan(text.Trim());
            return duration > TimeSpan.Zero && duration.TotalSeconds <= MaxTotalSegmentSeconds
                ? duration
                : null;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException)
        {
            return null;
        }
    }

    private static bool SameSeconds(double? left, double? right)
    {
        // Both null counts as equal and one null as unequal; two values match when they differ by
        // under 0.001 s, for example 6.0 and 6.0004.
        return left is not null || right is not null
            ? left is not null && right is not null && Math.Abs(left.Value - right.Value) < 0.001
            : true;
    }

    /// <summary>
    /// Coverage-key slot: three-decimal seconds or <c>absent</c>.
    /// </summary>
    private static string FormatSeconds(double? seconds)
    {
        // "0.###" rounds to at most three decimals and drops trailing zeros, so 6 gives "6" and
        // 5.3456 gives "5.346".
        return seconds?.ToString("0.###", CultureInfo.InvariantCulture) ??
            "absent";
    }

    private static string ReadString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var property))
        {
            return null;
        }

        // A present but non-string value, such as a numeric url, is treated the same as an absent
        // one.
        return property.ValueKind != JsonValueKind.String
            ? null
            : property.GetString();
    }

    /// <summary>
    /// A boolean, or <see langword="null"/> when the property is absent or
    /// not a JSON boolean.
    /// </summary>
    private static bool? ReadBool(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var property))
        {
            return null;
        }

        // Only JSON true or false counts, and the string "true" gives null, which is why callers
        // compare the result with == true.
        switch (property.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }

    private static double? ReadNumber(JsonElement element, string name)
    {
        // Absent properties, non-numbers and numbers that cannot be read as a double all give
        // null.
        if (!element.TryGetProperty(name, out var property) ||
            property.ValueKind != JsonValueKind.Number ||
            !property.TryGetDouble(out var number))
        {
            return null;
        }

        return number;
    }
}
