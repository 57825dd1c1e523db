/*
 * Immutable record in which only IsPlaylist is required; HasIcyHeaders defaults to false, and
 * ContentLengthBytes and ObservedAt default to null.
 */
using AdFilter;

namespace Streaming;

public sealed record ResponseInfo(
    bool IsPlaylist,
    long? ContentLengthBytes = null,
    bool HasIcyHeaders = false,
    DateTimeOffset? ObservedAt = null) : RecordBase(ObservedAt);
