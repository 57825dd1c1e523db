namespace Playlists;

/// <summary>
/// The outcome of classifying a URL as media: which concrete address was recognised, whether it
/// referred to a playlist rather than a single track, and a human-readable site name.
/// </summary>
/// <param name="Uri">The recognised media URL.</param>
/// <param name="IsPlaylist">Whether the URL referred to a playlist rather than a single track.</param>
/// <param name="SiteName">A display name for the media site for the UI.</param>
public sealed record ParsedLink(Uri Uri, bool IsPlaylist, string SiteName);
