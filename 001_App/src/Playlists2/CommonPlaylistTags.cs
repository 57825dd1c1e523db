namespace Playlists2;

/// <summary>The standard HLS tags (RFC 8216) that a playlist summary reads; a value tag ends in its colon.</summary>
public static class CommonPlaylistTags
{
    public const string M3u = "#EXTM3U";
    public const string PlaylistEnd = "#EXT-X-ENDLIST";
    public const string PlaylistKind = "#EXT-X-PLAYLIST-TYPE:";
    public const string Sequence = "#EXT-X-MEDIA-SEQUENCE:";
    public const string PlaylistsDuration = "#EXT-X-TARGETDURATION:";
    public const string StreamInfo = "#EXT-X-STREAM-INF";
    public const string OPlaylist = "#EXTINF:";
    public const string VodStreamKind = "VOD";
    public const string EventStreamKind = "EVENT";
}
