/*
 * Reduces the text of an M3U8 playlist to a structural HlsPlaylist record by scanning it once,
 * line by line, and tallying tags into local counters. Parse decides master versus media only
 * after the whole body is read. It returns null for blank input or when no header line appears
 * anywhere. The two playlist-type properties read the stored type back case-insensitively.
 */
namespace Playlists2;

using System.Globalization;
using AdFilter;
using EvteFen.Core;
using EvteFen.Core.Models;

/// <summary>
/// Structural summary of a captured HLS playlist body — its shape on the
/// wire (master vs media, ENDLIST, segment counts, target duration)
/// without carrying every segment URL.
/// </summary>
public sealed record HlsPlaylist(
    bool IsMaster,
    bool HasEndList,
    string? PlaylistType,
    long? MediaSequence,
    int SegmentCount,
    double? TargetDurationSeconds,
    double? TotalSegmentSeconds,
    DateTimeOffset? ObservedAt = null,
    string? PlaylistKey = null,
    string? Source = null)
    : RecordBase(ObservedAt)
{
    /// <summary>
    /// Upper bound of one hour for an accepted target duration; values outside (0, 3600] are
    /// ignored.
    /// </summary>
    private const double MaxTargetDurationSeconds = 3600d;

    public bool IsVodPlaylistType => string.Equals(PlaylistType, CommonPlaylistTags.VodStreamKind, StringComparison.OrdinalIgnoreCase);

    public bool IsEventPlaylistType => string.Equals(PlaylistType, CommonPlaylistTags.EventStreamKind, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Parses the textual body of an M3U8 playlist into a
    /// <see cref="HlsPlaylist"/>. Master playlists are identified
    /// by the presence of <c>#EXT-X-STREAM-INF</c>; media playlists by
    /// <c>#EXTINF</c>. Returns null when the body doesn't look like an
    /// HLS playlist at all (no <c>#EXTM3U</c> prefix), so callers can
    /// distinguish "not a playlist" from "an empty playlist".
    /// </summary>
    public static HlsPlaylist? Parse(string? body, DateTimeOffset? observedAt = null, string? playlistKey = null)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        bool isM3u = false;
        bool hasEndList = false;
        bool hasStreamInf = false;
        string? playlistType = null;
        long? mediaSequence = null;
        int segmentCount = 0;
        double totalSeconds = 0.0;
        double? target = null;

        foreach (string rawLine in body.Split('\n'))
        {
            // Trimming removes a trailing carriage return from CRLF bodies, and the byte order
            // mark is stripped so a header on the first line is still recognised.
            string line = rawLine.Trim().TrimStart('\uFEFF');
            if (line.Length == 0)
            {
                continue;
            }

            // Tags are tested in this order and the first match wins; the header may sit on any
            // line, since it is only checked after the loop.
            if (line.StartsWith(CommonPlaylistTags.M3u, StringComparison.OrdinalIgnoreCase))
            {
                isM3u = true;
            }
            else if (line.Equals(CommonPlaylistTags.PlaylistEnd, StringComparison.OrdinalIgnoreCase))
            {
                hasEndList = true;
            }
            else if (TryReadTagValue(line, CommonPlaylistTags.PlaylistKind, out string? type))
            {
                // Stored uppercased; the type properties compare ignoring case anyway.
                playlistType = type!.ToUpperInvariant();
            }
            else if (TryReadTagValue(line, CommonPlaylistTags.Sequence, out string? sequence))
            {
                // Unparseable or negative sequence numbers are ignored, leaving any earlier value
                // in place.
                if (long.TryParse(sequence, NumberStyles.Integer, CultureInfo.InvariantCulture, out long parsedSequence) &&
                    parsedSequence >= 0)
                {
                    mediaSequence = parsedSequence;
                }
            }
            else if (TryReadTagValue(line, CommonPlaylistTags.PlaylistsDuration, out string? duration))
            {
                // A later valid target duration overwrites an earlier one.
                if (double.TryParse(duration, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedDuration) &&
                    double.IsFinite(parsedDuration) &&
                    parsedDuration > 0 &&
                    parsedDuration <= MaxTargetDurationSeconds)
                {
                    target = parsedDuration;
                }
            }
            else if (line.StartsWith(CommonPlaylistTags.StreamInfo, StringComparison.OrdinalIgnoreCase))
            {
                hasStreamInf = true;
            }
            else if (TryReadTagValue(line, CommonPlaylistTags.OPlaylist, out string ExtInfArg))
            {
                // Every segment tag is counted even when its duration can't be parsed; only finite
                // positive durations add to the total. Example: '6.006,title' gives durationText
                // '6.006'.
                segmentCount++;
                int commaIndex = ExtInfArg.IndexOf(',');
                string durationText = commaIndex >= 0 ? ExtInfArg.Substring(0, commaIndex) : ExtInfArg;
                if (double.TryParse(durationText, NumberStyles.Float, CultureInfo.InvariantCulture, out double duration2) &&
                    double.IsFinite(duration2) &&
                    duration2 > 0)
                {
                    totalSeconds += duration2;
                }
            }
        }

        if (!isM3u)
        {
            return null;
        }

        // A body with both variant streams and segments is treated as a media playlist.
        bool isMaster = hasStreamInf && segmentCount == 0;

        // A zero total, including a playlist with no parseable durations, is reported as null
        // rather than 0.
        double? total = totalSeconds > 0 && double.IsFinite(totalSeconds)
            ? totalSeconds
            : null;

        // Source isn't set here and stays null.
        return new HlsPlaylist(isMaster, hasEndList, playlistType, mediaSequence, segmentCount, target, total, observedAt, playlistKey);
    }

    /// <summary>
    /// Case-insensitive prefix match; on a hit the remainder is trimmed, on a miss value is the
    /// empty string.
    /// </summary>
    private static bool TryReadTagValue(string line, string prefix, out string value)
    {
        if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            value = line.Substring(prefix.Length).Trim();
            return true;
        }

        value = string.Empty;
        return false;
    }
}
