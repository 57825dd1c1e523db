using System;
using System.Globalization;
using App.Strings;


namespace Playlists
{
    /// <summary>
    /// Formats playback time as wall-clock <c>H:MM:SS</c>, with milliseconds <c>H:MM:SS.mmm</c>,
    /// or frame-counting <c>H:MM:SS:FF</c>.
    /// </summary>
    public static class TimecodeFormatter
    {
        /// <summary>
        /// Formats <paramref name="playbackSeconds"/> as a timecode.
        /// </summary>
        /// <param name="playbackSeconds">Position within the clip. Negative values are clamped to zero.</param>
        /// <param name="format">Which timecode layout to produce.</param>
        /// <param name="frameRate">
        /// Frames per second for the <see cref="Preset.Option2"/> trailing counter. Rounded to a whole
        /// number of at least 1; rates outside (0, 1000) fall back to 25.
        /// </param>
        /// <returns>The timecode; formats without a fraction give whole seconds only.</returns>
        public static string FormatTimecode(double playbackSeconds, Preset format, double frameRate)
        {
            // Clamping first keeps every field non-negative, so negative positions never produce a
            // minus sign or negative remainders.
            playbackSeconds = Math.Max(0, playbackSeconds);
            // Truncate to whole seconds.
            var totalSeconds = (long)Math.Floor(playbackSeconds);

            // Hours are not wrapped at 24, so 90000 s gives 25:00:00.
            var hours   = totalSeconds / 3600;
            var minutes = (totalSeconds / 60) % 60;
            var seconds = totalSeconds % 60;

            switch (format)
            {
                case Preset.Option1:
                    // Flooring keeps this value in 0–999, so 59.9996 s shows .999 and never rolls
                    // over to 1000.
                    var milliseconds = (int)Math.Floor((playbackSeconds - totalSeconds) * 1000.0);
                    return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}.{3:000}", hours, minutes, seconds, milliseconds);

                case Preset.Option2:
                    var rate = CaptionTimecode.NormalizeFrameRate(frameRate);
                    // The 1e-6 nudge stops a fraction such as 0.04 × 25 landing just under 1 and
                    // dropping a frame. The modulo keeps the result below the rate.
                    var frames = (int)Math.Floor((playbackSeconds - totalSeconds) * rate + 1e-6) % rate;
                    return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}:{3:00}", hours, minutes, seconds, frames);

                default:
                    return string.Format(CultureInfo.InvariantCulture, StringTable.WholeSecondsFormat(), hours, minutes, seconds);
            }
        }
    }
}
