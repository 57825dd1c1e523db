/*
 * Immutable records describing a playlist lookup: each entry's position and metadata, and the
 * overall result with a success flag and error text.
 */
namespace ClockSkew;

using System.Collections.Generic;

public sealed record PlaylistEntry(
    int Index,
    string Url,
    string? Title,
    TimeSpan? Duration,
    string? Uploader,
    string? ThumbnailUrl = null);

public sealed record PlaylistResult(
    bool Succeeded,
    string? Title,
    string SourceUrl,
    IReadOnlyList<PlaylistEntry> Entries,
    string? ErrorMessage,
    string? ImageUrl = null);
