namespace App.Remote;

/// <summary>A rectangle of the overlay in pixels; an empty one (the default) is not shown.</summary>
public readonly record struct Rect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;

    public int Bottom => Y + Height;

    public bool IsShown => Width > 0 && Height > 0;
}

/// <summary>The overlay settings that <see cref="LayoutCalculator.BuildLayout"/> lays out.</summary>
public sealed record Config
{
    /// <summary>A <see cref="LayoutKind"/> value.</summary>
    public int Layout { get; init; }
    public bool ColumnOnLeft { get; init; }
    public double ScreenAspect { get; init; } = 16d / 9d;
    public bool Name { get; init; }
    public bool Goal { get; init; }
    public bool Viewers { get; init; }
    public bool Events { get; init; }
    public bool Chat { get; init; }

    /// <summary>A <see cref="ChatCorner"/> value.</summary>
    public int ChatCorner { get; init; }

    /// <summary>The camera bubble's width in percent of the screen width.</summary>
    public int CameraSizePercent { get; init; }
    public bool CameraRound { get; init; }

    /// <summary>The camera bubble's anchor, 0 to 8, row by row from the top left.</summary>
    public int CameraPlace { get; init; }
}

/// <summary>The layouts the calculator has its own arrangement for.</summary>
public static class LayoutCatalog
{
    public static bool IsSupported(int kind) =>
        kind is LayoutKind.None or LayoutKind.SideColumn or LayoutKind.FullFrame or LayoutKind.Strip or LayoutKind.Split;
}
