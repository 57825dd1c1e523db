/*
 * Converts times in seconds into sample positions for audio whose timestamps are counted in
 * coarser ticks. SnapToTicks rounds a time to the tick grid, measured from FileStart.
 * ToSampleOffset and FormatFrameInfo both build on that. FindFrameAlignment and
 * ComputeDriftSeconds are static checks over frame and timestamp lists.
 */
using App.Strings;

namespace App.Layout
{
    public sealed record AudioTiming(
        int SampleRate,
        long TicksPerSecond = 0,
        double FileStart = 0,
        double Late = 0,
        double Preroll = 0,
        int FrameSamples = 0,
        long FrameStart = 0)
    {
        /// <summary>
        /// The offset is the gap between the exact and tick-snapped sample positions, plus Late.
        /// Example: rate 48000, 1000 ticks/s, FileStart 0, seconds 0.0105 snaps to 0.011, giving
        /// 504 - 528 = -24.
        /// </summary>
        public long ToSampleOffset(double seconds)
        {
            if (seconds <= 0 || SampleRate <= 0) return 0;
            return (long)Math.Round(seconds * SampleRate) - (long)Math.Round(SnapToTicks(seconds) * SampleRate) + (long)Math.Round(Late * SampleRate);
        }

        /// <summary>
        /// A negative offset is raised to 0, then one tick's samples are added, rounded up
        /// (48000/1000 = 48).
        /// </summary>
        public long ToFrameEndSample(double seconds) => Math.Max(0, ToSampleOffset(seconds)) + (FrameSamples > 0 && seconds > 0 && TicksPerSecond > 0 ? (long)Math.Ceiling((double)SampleRate / TicksPerSecond) : 0);

        public string FormatFrameInfo(double seconds)
        {
            // Null unless frame size, sample rate and tick rate are all positive and the time is
            // not negative.
            if (FrameSamples <= 0 || seconds < 0 || SampleRate <= 0 || TicksPerSecond <= 0) return null;
            var snapped = SnapToTicks(seconds) * SampleRate;
            var exact = (long)Math.Round(seconds * SampleRate);
            var tickSamples = (long)Math.Ceiling((double)SampleRate / TicksPerSecond);
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{StringTable.XK()}{snapped.ToString(StringTable.UX(), System.Globalization.CultureInfo.InvariantCulture)}{StringTable.NG()}{StringTable.Xk()}{StringTable.XL()}{FrameStart}{StringTable.Xl()}{FrameStart}{StringTable.NT()}{FrameSamples}{StringTable.NV()}{FrameSamples}{StringTable.XM()}{tickSamples}{StringTable.Xm()}{StringTable.Xk()}{StringTable.StringEntry246()}{exact}{StringTable.XN()}");
        }

        /// <summary>
        /// Needs at least 8 frames, and every frame after the first must be the same size. That
        /// size must not fill a whole number of ticks: 1024 samples at 48000 Hz and 1000 ticks/s
        /// gives 1024000 % 48000 = 16000. With snapping, frames[1] at 1000 becomes 1000/48 ≈ 20.83,
        /// rounded to 21, times 48 = 1008.
        /// </summary>
        public static (int FrameSamples, long FrameStart)? FindFrameAlignment(IReadOnlyList<(long TimeUnits, int Count)> frames, long ticksPerSecond, int sampleRate, bool snapToTicks = false)
        {
            if (ticksPerSecond <= 0 || sampleRate <= 0 || ticksPerSecond >= sampleRate || frames.Count < 8) return null;
            var frameSamples = frames[1].Count;
            if (frameSamples <= 0 || frames.Skip(1).Any(frame => frame.Count != frameSamples) || frameSamples * ticksPerSecond % sampleRate == 0) return null;
            return snapToTicks
                ? (frameSamples, (long)Math.Round(Math.Round(frames[1].TimeUnits / ((double)sampleRate / ticksPerSecond), MidpointRounding.AwayFromZero) * ((double)sampleRate / ticksPerSecond), MidpointRounding.AwayFromZero))
                : (frameSamples, frames[0].TimeUnits + frames[0].Count);
        }

        /// <summary>
        /// Works in whole microseconds and decimal, rounding halves away from zero; no snapping
        /// when the tick rate is at or above the sample rate.
        /// </summary>
        private double SnapToTicks(double seconds) =>
            TicksPerSecond <= 0 || TicksPerSecond >= SampleRate ? seconds : (double)((decimal)Math.Round((decimal)((long)Math.Round(seconds * 1000000) + (long)Math.Round(FileStart * 1000000)) * TicksPerSecond / 1000000, MidpointRounding.AwayFromZero) / TicksPerSecond) - FileStart;

        /// <summary>
        /// The last three steps must be equal. Example: [1,10,20,30,40] at 1000 ticks/s with start
        /// 1s gives 40 - 4×10 - 1 = -1, so -0.001 s; only drifts of ±1 tick are returned.
        /// </summary>
        public static double ComputeDriftSeconds(IReadOnlyList<long> timestamps, long ticksPerSecond, double startSeconds)
        {
            if (ticksPerSecond <= 0 || timestamps.Count < 4 || timestamps[0] >= Math.Round(startSeconds * ticksPerSecond)) return 0;
            var last = timestamps.Count - 1;
            var step = timestamps[last] - timestamps[last - 1];
            if (step <= 0 || timestamps[last - 1] - timestamps[last - 2] != step || timestamps[last - 2] - timestamps[last - 3] != step) return 0;
            var drift = timestamps[last] - last * step - timestamps[0];
            return Math.Abs(drift) <= 1 ? (double)drift / ticksPerSecond : 0;
        }
    }
}
