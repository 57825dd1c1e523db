namespace App.Styling;

/// <summary>
/// The tags of a track.
/// </summary>
public sealed record TrackMetadata(string Title = "", string Artist = "", string Album = "", string AlbumArtist = "", string Year = "", string Track = "", string Genre = "", string Comment = "")
{
    /// <summary>
    /// Unpacks the tags into separate values.
    /// </summary>
    public void Deconstruct(out string title, out string artist, out string album, out string albumArtist, out string year, out string track, out string genre, out string comment)
    {
        // Values are produced in the same order as the record's parameters.
        title = Title;
        artist = Artist;
        album = Album;
        albumArtist = AlbumArtist;
        year = Year;
        track = Track;
        genre = Genre;
        comment = Comment;
    }
}
