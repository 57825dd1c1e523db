using System.Globalization;
using App.Strings;

namespace Playlists;

/// <summary>
/// Settings for a timecode caption burned into a clip: the timecode layout, the corner it sits in,
/// its size as a fraction of the frame, the offset added to the playback position, and the frame rate.
/// </summary>
public sealed record CaptionTimecode(
    Preset Format,
    Bitrate Corner,
    double SizeFraction,
    double OffsetSeconds,
    double FrameRate)
{
    /// <summary>
    /// Spacing value passed to the rendered caption line.
    /// </summary>
    public const double DefaultSpacing = 0.5;

    /// <summary>
    /// Outline width relative to the font size.
    /// </summary>
    public const double OutlineWidth = 0.03;

    /// <summary>
    /// Largest permitted size fraction; also scales the font size.
    /// </summary>
    public const double MaxSizeFraction = 0.3;

    /// <summary>
    /// The offset is added before formatting, so a negative sum is clamped to zero by the
    /// formatter.
    /// </summary>
    public string FormatTime(double playbackSeconds) => TimecodeFormatter.FormatTimecode(playbackSeconds + OffsetSeconds, Format, FrameRate);

    /// <summary>
    /// The offset written out with the label that belongs to <see cref="Format"/>, or
    /// <see langword="null"/> when the format has no label.
    /// </summary>
    public string? FormatOffset()
    {
        // Invariant culture keeps the decimal point fixed whatever the machine locale.
        var offset = OffsetSeconds.ToString(StringTable.OffsetNumberFormat(), CultureInfo.InvariantCulture);
        var label = Format switch
        {
            Preset.Option0 => StringTable.Option0LabelPrefix() + offset + StringTable.Option0LabelSuffix(),
            Preset.Option1 => StringTable.Option1LabelPrefix() + offset + StringTable.Option1LabelSuffix(),
            _ => null,
        };
        return label;
    }

    /// <summary>
    /// Builds the caption line: font size from <paramref name="frameHeight"/> and the clamped
    /// size fraction, position from <see cref="Corner"/>, and either a running timecode or
    /// <paramref name="text"/> as the content.
    /// </summary>
    public string RenderLine(string leading, string text, int frameHeight)
    {
        var size = Math.Clamp(SizeFraction, 0.01, MaxSizeFraction);
        // The size fraction enters twice, once directly and once through MaxSizeFraction, so a
        // 1080-pixel frame at 0.1 gives 1080 × 0.1 × 0.3 = 32.4, rounded to 32. The floor of 2
        // keeps tiny frames readable.
        var fontSize = Math.Max(2, (int)Math.Round(frameHeight * size * MaxSizeFraction));
        var margin = string.Format(CultureInfo.InvariantCulture, StringTable.MarginFormat(), fontSize, OutlineWidth);

        // Corners Option0 and Option2 keep the margin as is. The other corners measure it from the
        // right edge.
        var horizontal = Corner is Bitrate.Option0 or Bitrate.Option2 ? margin : StringTable.RightAlignPrefix() + margin;
        // Corners Option0 and Option1 keep the margin as is. The other corners measure it from the
        // bottom edge.
        var vertical = Corner is Bitrate.Option0 or Bitrate.Option1 ? margin : StringTable.BottomAlignPrefix() + margin;

        // This format draws a running frame counter, so it is seeded only with the offset and the
        // rate, and the playback position is not used. The separator is escaped so that it is not
        // read as part of the line's own syntax.
        var content = Format == Preset.Option2
            ? string.Format(CultureInfo.InvariantCulture, StringTable.TimecodeTextFormat(),
                TimecodeFormatter.FormatTimecode(OffsetSeconds, Preset.Option2, FrameRate)
                    .Replace(StringTable.TimecodeSeparator(), StringTable.EscapedTimecodeSeparator(), StringComparison.Ordinal),
                NormalizeFrameRate(FrameRate))
            : StringTable.TextPrefix() + text;

        return string.Format(CultureInfo.InvariantCulture, StringTable.LineFormat(),
            leading, content, size, DefaultSpacing, fontSize, horizontal, vertical);
    }

    /// <summary>
    /// Rounds a frame rate to a whole number of at least 1; rates outside (0, 1000) fall back to 25.
    /// </summary>
    internal static int NormalizeFrameRate(double frameRate)
    {
        // The condition is written negated so that NaN also falls back to 25, since every
        // comparison with NaN is false.
        if (!(frameRate > 0d && frameRate < 1000d))
            return 25;
        return Math.Max(1, (int)Math.Round(frameRate));
    }
}
