/*
 * Immutable record requiring only MpdType; the duration, observation time and source stay null
 * unless supplied.
 */
using AdFilter;

namespace Streaming;

public sealed record ManifestInfo(
    string MpdType,
    TimeSpan? PresentationDuration = null,
    DateTimeOffset? ObservedAt = null,
    string? Source = null) : RecordBase(ObservedAt);
