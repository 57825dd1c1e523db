namespace Capture2;

/// <summary>
/// Example: Sharp gives 2560 and FullSize gives 0 whatever Sharp is.
/// </summary>
internal sealed record CaptureOptions(
    EvteFen.Desktop.Models.RemoteDisplay Display,
    int MaxWidth,
    int MaxHeight,
    int Fps,
    bool Sharp,
    bool Sound,
    bool FullSize = false
)
{
    // Najdłuższy bok klatki: 1920 (HD), 2560 (sharp) lub 0 dla pełnego rozmiaru.
    public int LongestSide => FullSize ? 0 : Sharp ? 2560 : 1920;
}
