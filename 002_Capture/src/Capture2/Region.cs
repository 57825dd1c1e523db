namespace Capture2;

/// <summary>
/// Screen area given as position and size; as a record struct it compares by value.
/// </summary>
internal readonly record struct Region(
    double X,
    double Y,
    double Width,
    double Height
);
