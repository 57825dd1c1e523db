namespace Playlists;

/// <summary>
/// Result of recording one playlist read: whether it was stored, whether its
/// key was seen for the first time, and whether the playlist advanced or ended.
/// </summary>
public sealed record ReadOutcome(
    bool Stored,
    bool IsFirstRead,
    bool Advanced,
    bool BecameEnded,
    string PlaylistKey,
    int ReadCount,
    string Reason);
