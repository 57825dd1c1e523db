namespace App.Layout
{
    /// <summary>One track of a clip.</summary>
    public sealed record TrackInfo(int Index, string Title, int Channels = 0, bool IsDefault = false);
}
