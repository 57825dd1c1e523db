/*
 * Holds brightness, contrast, saturation and warmth settings, and turns them into text through
 * StringTable formats. Values are clamped and rounded to 3 decimals first.
 */
using System.Globalization;
using App.Strings;

namespace App.Layout
{
    public sealed record ColorAdjustment(
        double Brightness = 0,
        double Contrast = 1,
        double Saturation = 1,
        double Warmth = 0)
    {
        public static readonly ColorAdjustment Neutral = new();
        public const double WarmthScale = .12;

        /// <summary>
        /// Checks the raw values, while ToFilterString checks the rounded ones.
        /// </summary>
        public bool IsNeutral =>
            Math.Abs(Brightness) < .0005 && Math.Abs(Contrast - 1) < .0005 && Math.Abs(Saturation - 1) < .0005 && Math.Abs(Warmth) < .0005;

        /// <summary>
        /// Limits: brightness and warmth -1..1, contrast 0..2, saturation 0..3.
        /// </summary>
        public ColorAdjustment Rounded() =>
            new(Math.Round(Math.Clamp(Brightness, -1, 1), 3), Math.Round(Math.Clamp(Contrast, 0, 2), 3), Math.Round(Math.Clamp(Saturation, 0, 3), 3), Math.Round(Math.Clamp(Warmth, -1, 1), 3));

        /// <summary>
        /// Returns an empty string when nothing differs from neutral after rounding. Warmth 0.5
        /// gives shift 0.06, so the factors are 1.06 and 0.94.
        /// </summary>
        public string ToFilterString()
        {
            var rounded = Rounded();
            string filter = string.Empty;
            if (Math.Abs(rounded.Brightness) >= .0005 || Math.Abs(rounded.Contrast - 1) >= .0005 || Math.Abs(rounded.Saturation - 1) >= .0005)
                filter += string.Format(CultureInfo.InvariantCulture, StringTable.Xv(), rounded.Brightness, rounded.Contrast, rounded.Saturation);
            if (Math.Abs(rounded.Warmth) >= .0005)
            {
                var shift = rounded.Warmth * WarmthScale;
                filter += string.Format(CultureInfo.InvariantCulture, StringTable.XW(), 1 + shift, 1 - shift);
            }
            return filter;
        }

        public string ToFormatString() => string.Format(CultureInfo.InvariantCulture, StringTable.Xw(), Rounded().Brightness, Rounded().Contrast, Rounded().Saturation, Rounded().Warmth);
    }
}
