/*
 * One candidate stream: key, URL, playlist layout, optional height, audio-only flag and duration.
 */
using EvteFen.Core.Models;

namespace AdFilter;

public sealed record StreamCandidate(
    string Key,
    string StreamUrl,
    StreamPlaylistLayout Layout,
    int? VideoHeight = null,
    bool IsAudioOnly = false,
    double? DurationSeconds = null);
