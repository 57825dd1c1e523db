/*
 * Immutable record whose IsLive is required yet nullable; Source is "extractor" unless the caller
 * supplies another value.
 */
using AdFilter;

namespace Streaming;

public sealed record LiveStreamInfo(
    bool? IsLive,
    string? LiveStatus = null,
    TimeSpan? Duration = null,
    string Source = "extractor",
    DateTimeOffset? ObservedAt = null) : RecordBase(ObservedAt);
