using EvteFen.Core.Models;

namespace Playlists;

/// <summary>A segment folder prefix of a page and how long ago it was active.</summary>
public sealed record YouTubeSegmentActivity(string Prefix, TimeSpan Age);

/// <summary>A segment folder prefix of a page and the ages of its loads, oldest last.</summary>
public sealed record YouTubeSegmentLoad(string Prefix, IReadOnlyList<TimeSpan> Ages);

/// <summary>A master playlist address and the addresses of its variants.</summary>
public sealed record StreamPageListing(string MasterUrl, IReadOnlyList<string> VariantUrls);

/// <summary>One stream listing as <see cref="PlaylistRelator"/> relates it.</summary>
public sealed record StreamSourceIdentityCandidate(
    string Key,
    string Url,
    StreamPlaylistLayout? Layout,
    bool IsAudioOnly,
    StreamLifecycleKind Lifecycle,
    TimeSpan? Duration);

/// <summary>A listing that took over its group's lifecycle or duration, with the witness of each and how they are related.</summary>
public sealed record StreamSourceIdentityRecordEntry(
    string Key,
    StreamLifecycleKind? Lifecycle,
    string? LifecycleWitness,
    TimeSpan? Duration,
    string? DurationWitness,
    string Relation,
    string Evidence);

/// <summary>A group whose listings disagree, with the reason and what they said.</summary>
public sealed record StreamSourceIdentityRefusal(IReadOnlyList<string> Keys, string Reason, string Detail);

public sealed record StreamSourceIdentityResult(
    IReadOnlyList<StreamSourceIdentityRecordEntry> RecordEntries,
    IReadOnlyList<StreamSourceIdentityRefusal> Refusals)
{
    public static StreamSourceIdentityResult None { get; } = new([], []);
}
