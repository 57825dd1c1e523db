/*
 * Declares enumerations for the remote namespace, each starting at Option0 = 0, and an Offsets
 * class of three int constants.
 */
namespace App.Remote;

public enum Codec
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3
}

public enum Channel
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3,
    Option4 = 4,
    Option5 = 5
}

public enum Gate
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3
}

/// <summary>
/// Same name and values as App.Layout.Offsets but a separate type, so code importing both
/// namespaces must qualify it.
/// </summary>
public static class Offsets
{
    public const int Offset0 = 0;
    public const int Offset1 = 1;
    public const int Offset2 = 2;
}

public enum Detail
{
    Option0 = 0,
    Option1 = 1,
    Option2 = 2,
    Option3 = 3,
    Option4 = 4,
    Option5 = 5,
    Option6 = 6
}
