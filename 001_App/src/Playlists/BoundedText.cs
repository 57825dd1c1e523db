namespace Playlists;

/// <summary>Text read from a playlist report, kept only when it fits its limit.</summary>
internal static class BoundedText
{
    /// <summary>The trimmed value; null when it is blank or longer than <paramref name="maxLength"/>.</summary>
    public static string? TrimmedOrNull(string? value, int maxLength)
    {
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) || trimmed.Length > maxLength ? null : trimmed;
    }
}
