namespace Playlists;

/// <summary>
/// Explicit values keep these enums stable if members are reordered. The default for each is
/// Option0.
/// </summary>
public enum Bitrate
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3
}

public enum Resolution
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3
}

public enum Framing
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3,
    Option4 = 4,

    // The names PlaybackSnapshot gives the same values: no source, an HTTP(S) address, a blob URL,
    // a MediaSource stream, and any other source.
    Unknown2 = Option0,
    Direct = Option1,
    Blank = Option2,
    Inline = Option3,
    Other = Option4
}

public enum Preset
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2
}
