/*
 * Integer codes for chat corners and overlay layout kinds, with helpers that clamp a corner, give
 * it a weight and test whether a layout kind counts as a camera layout.
 */
namespace App.Remote;

/// チャットを置く角。
public static class ChatCorner
{
    public const int BottomLeft = 0;
    public const int BottomRight = 1;
    public const int TopLeft = 2;
    public const int TopRight = 3;
    public const double TopLeftWeight = 0.6;

    /// <summary>
    /// Any value outside 0..3 falls back to BottomLeft, so 7 and -1 both become 0.
    /// </summary>
    public static int ClampCorner(int corner)
        => corner is >= BottomLeft and <= TopRight ? corner : BottomLeft;

    /// <summary>
    /// The corner is clamped first, so an invalid corner gets the BottomLeft weight of 0.5.
    /// </summary>
    public static double CornerWeight(int corner)
        => ClampCorner(corner) switch
        {
            BottomRight => 0d,
            TopLeft => TopLeftWeight,
            TopRight => 0.8,
            _ => 0.5,
        };

    public static readonly int[] PreferenceOrder = { BottomLeft, TopLeft, TopRight, BottomRight };
}

/// オーバーレイのレイアウト種別。
public static class LayoutKind
{
    public const int None = 0;
    public const int SideColumn = 1;
    public const int FullFrame = 2;
    public const int Strip = 3;
    public const int Split = 4;
    public const int Stacked = 5;
    public const int Camera = 6;

    /// <summary>
    /// True for FullFrame, Strip, Split, Stacked and Camera (2 through 6), false for None and
    /// SideColumn.
    /// </summary>
    public static bool IsCameraLayout(int kind)
        => kind is >= FullFrame and <= Camera;
}
