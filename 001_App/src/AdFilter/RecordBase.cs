/*
 * Shared base record giving derived records an optional observation timestamp.
 */
namespace AdFilter;

public abstract record RecordBase(DateTimeOffset? ObservedAt);
