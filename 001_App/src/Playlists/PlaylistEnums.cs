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
    Option4 = 4
}

public enum Preset
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2
}
