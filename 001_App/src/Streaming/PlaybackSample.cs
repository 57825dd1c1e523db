/*
 * Immutable record in which every parameter is required; ReadAt doubles as the timestamp passed to
 * RecordBase.
 */
using AdFilter;

namespace Streaming;

public sealed record PlaybackSample(
    double DurationSeconds,
    DateTimeOffset ReadAt,
    bool AdPhase,
    string SourceKey,
    string MediaSource,
    string FrameKey,
    bool StartedNearEnd) : RecordBase(ReadAt);
