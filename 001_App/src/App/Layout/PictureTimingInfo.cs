namespace App.Layout
{
    /// <summary>Timing of the first picture of a clip, as found by probing.</summary>
    public sealed record PictureTimingInfo(double FirstDts, bool PreRoll, bool ShiftsComposition);
}
