/*
 * Builds size, range and label text by joining StringTable fragments around numbers. All numbers
 * are formatted with the invariant culture, so the decimal separator does not depend on the user's
 * locale.
 */
using System;
using System.Globalization;
using App.Strings;

namespace App.Remote;

/// 寸法の式とラベルを文字列で組み立てる。
public static class SizeText
{
    /// <summary>
    /// When the denominator is not positive or start and end differ by less than 0.5, the result is
    /// just end. With even set it is rounded to an even number, so 7 gives Round(3.5) = 4, times 2
    /// is 8. Otherwise the text holds start, the difference end minus start, and the scale fragment
    /// three times.
    /// </summary>
    public static string FormatRange(double start, double end, double numerator, double denominator, bool even = false)
    {
        if (denominator <= 0d || Math.Abs(start - end) < 0.5)
        {
            return FormatNumber(even ? Math.Round(end / 2d) * 2d : Math.Round(end));
        }

        string scale = StringTable.ScaleOpen
                       + Invariant(numerator, StringTable.ScaleFormat)
                       + StringTable.ScaleMiddle
                       + Invariant(denominator, StringTable.ScaleFormat)
                       + StringTable.ScaleClose;
        string range = Invariant(start, StringTable.StringEntry2())
                       + StringTable.RangeStart
                       + Invariant(end - start, StringTable.StringEntry2())
                       + StringTable.RangeMiddle
                       + scale
                       + StringTable.ScaleJoin
                       + scale
                       + StringTable.ScaleLastJoin
                       + scale;
        if (!even)
        {
            return StringTable.RangePrefix + range + StringTable.RangeSuffix;
        }

        return StringTable.EvenRangePrefix + range + StringTable.EvenRangeSuffix;
    }

    /// <summary>
    /// The scale is floored at 0.001. The even form repeats the scaled fragment three times with
    /// the same joiners that FormatRange uses.
    /// </summary>
    public static string FormatSize(double value, double scale, bool even = true)
    {
        string scaled = StringTable.ScaleOpen
                        + Invariant(value, StringTable.ScaleFormat)
                        + StringTable.ScaleMiddle
                        + Invariant(Math.Max(0.001, scale), StringTable.ScaleFormat)
                        + StringTable.ScaleClose;
        if (!even)
        {
            return StringTable.SizePrefix + scaled + StringTable.SizeSuffix;
        }

        return StringTable.EvenSizePrefix + scaled
               + StringTable.ScaleJoin + scaled
               + StringTable.ScaleLastJoin + scaled;
    }

    /// <summary>
    /// Negative values are printed as 0, and the same separator goes between each of the four
    /// parts.
    /// </summary>
    public static string FormatLabel(string prefix, double value, string middle, string suffix)
    {
        return StringTable.LabelOpen
               + prefix
               + StringTable.StringEntry37()
               + Invariant(Math.Max(0d, value), StringTable.LabelNumberFormat)
               + StringTable.StringEntry37()
               + middle
               + StringTable.StringEntry37()
               + suffix
               + StringTable.LabelClose;
    }

    private static string FormatNumber(double value)
        => value.ToString(StringTable.StringEntry2(), CultureInfo.InvariantCulture);

    private static string Invariant(double value, string format)
        => value.ToString(format, CultureInfo.InvariantCulture);
}
