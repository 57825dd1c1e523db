/*
 * Immutable record of an optional status code and detail; every parameter defaults to null, and
 * ObservedAt is handed to RecordBase.
 */
using AdFilter;

namespace Streaming;

public sealed record FetchStatus(
    int? StatusCode = null,
    string? Detail = null,
    DateTimeOffset? ObservedAt = null) : RecordBase(ObservedAt);
