/*
 * Immutable record in which only Lifecycle is required; IsDash defaults to false, and ObservedAt
 * is handed to RecordBase.
 */
using AdFilter;
using EvteFen.Core.Models;

namespace Streaming;

public sealed record LifecycleState(
    StreamLifecycleKind Lifecycle,
    bool IsDash = false,
    TimeSpan? Duration = null,
    DateTimeOffset? ObservedAt = null) : RecordBase(ObservedAt);
