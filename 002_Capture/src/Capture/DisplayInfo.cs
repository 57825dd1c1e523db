namespace Capture;

/// <summary>A display that can be captured, with its place on the desktop.</summary>
public sealed record DisplayInfo(string Id, string Name, double X, double Y, double Width, double Height, bool IsPrimary);
