/*
 * Declares option sets for the AdFilter namespace: plain enumerations numbered from zero without
 * gaps, and two [Flags] sets, OutputFlags and ExportFlags, whose power-of-two members combine with
 * bitwise OR.
 */
namespace AdFilter;

public enum PaddingMode
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2
}

public enum AlignMode
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3
}

public enum FilterMode
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2
}

public enum ScaleMode
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2
}

[Flags]
public enum OutputFlags
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 4,
    Option4 = 8
}

public enum Toggle
{
    Option0 = 0,
    Option1 = 1
}

public enum Direction
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2
}

public enum Anchor
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3
}

[Flags]
public enum ExportFlags
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 4,
    Option4 = 8,
    Option5 = 16,
    Option6 = 32,
    Option7 = 64,
    Option8 = 128,
    Option9 = 256,
    Option10 = 512,
    Option11 = 1024,
    Option12 = 2048,
    Option13 = 4096,
    /// <summary>
    /// Option14 is Option1 through Option12 combined, minus Option8: 4095 − 128 = 3967.
    /// </summary>
    Option14 = 3967,
    /// <summary>
    /// Option15 is 8191, or 2^13 − 1, so all thirteen single bits are set.
    /// </summary>
    Option15 = 8191
}
