/*
 * Builds a lead-in plan from a probed clip. FromClip splits the clip's comma-separated container
 * list and tests it against a fixed order of format keys, and the first key that matches decides
 * the plan. Its numbers come from the clip's start time, first-picture timing, sound padding,
 * sample rates or FLAC block size. ParseFlacHeader reads that block size from raw header bytes.
 * WithShift turns a plan into a ShiftedPlan.
 */
using System;
using System.Linq;
using App.Strings;

namespace App.Layout
{
    /// <summary>How much lead-in to skip or seek past when a clip starts playing.</summary>
    public sealed record PrerollPlan(string Basis, double Lead, double SeekLead, bool ThroughPreviewFile = false,
        double PreviewLead = 0d)
    {
        /// <summary>
        /// Start times at or below this count as zero, so 0.0004 s gives no preview-file plan but
        /// 0.001 s does.
        /// </summary>
        private const double StartTolerance = 0.0005;

        public static PrerollPlan Same { get; } = new PrerollPlan(StringTable.BasisLabel14(), 0d, 0d);

        /// <summary>
        /// Keeps only Lead and SeekLead. Basis and PreviewLead are dropped, and ThroughPreviewFile
        /// is always false.
        /// </summary>
        public ShiftedPlan WithShift(double shift) => new ShiftedPlan(shift, Lead, SeekLead, false);

        public static PrerollPlan FromClip(ClipProbe clip)
        {
            // A null container gives an empty list, so no key matches and Same is returned. Parts
            // are not trimmed, so "a, b" yields " b", which will not equal a key.
            string[] containers = clip.Container?.Split(',') ?? Array.Empty<string>();
            // A NaN or infinite start time counts as 0.
            double start = double.IsFinite(clip.StartTime) ? clip.StartTime : 0d;

            if (containers.Contains(StringTable.FormatKey1()))
            {
                PictureTimingInfo picture = clip.Picture;
                // PreviewLead is the size of the negative first DTS; for example, -0.08 gives
                // 0.08.
                if (picture is not null && picture.FirstDts < 0d && (picture.PreRoll || picture.ShiftsComposition))
                {
                    return new PrerollPlan(picture.PreRoll ? StringTable.BasisLabel1() : StringTable.BasisLabel2(),
                        start, start, true, -picture.FirstDts);
                }
                if (start > StartTolerance)
                {
                    return new PrerollPlan(StringTable.BasisLabel3(), start, start, true);
                }
                return new PrerollPlan(StringTable.BasisLabel4(), start, start);
            }

            if (containers.Contains(StringTable.FormatKey2()))
            {
                // Uses the largest padding of any sound, or 0 when there are none. For example,
                // padding 1024 at 44100 Hz with start 0 gives a lead of about 0.0232 s.
                double padding = clip.Sounds.Select(InitialPaddingSeconds).DefaultIfEmpty(0d).Max();
                return new PrerollPlan(padding > 0d ? StringTable.BasisLabel5() : StringTable.BasisLabel6(),
                    start + padding, start + padding);
            }

            if (containers.Contains(StringTable.FormatKey3())
                && clip.Sounds is [{ } firstSound, ..]
                && firstSound.Codec == StringTable.CodecKey())
            {
                // Padding below 3840 is topped up to 3840. Padding 312 gives 3528/48000 = 0.0735
                // s, taken off the start, which can make the lead negative. Padding of 3840 or
                // more gives 0.
                double skip = (Math.Max(3840, firstSound.InitialPadding) - firstSound.InitialPadding) / 48000d;
                return new PrerollPlan(StringTable.BasisLabel7(), start - skip, start - skip);
            }

            if (containers.Contains(StringTable.FormatKey4())
                && clip.Sounds is [{ SampleRate: int sampleRate }, ..]
                && sampleRate > 0)
            {
                // Integer division with a floor of one sample: 44100 Hz gives 2205/44100 = 0.05 s,
                // and 10 Hz gives 1/10 = 0.1 s.
                return new PrerollPlan(StringTable.BasisLabel8(), (double)Math.Max(1, sampleRate / 20) / sampleRate, 0d);
            }

            if (containers.Contains(StringTable.FormatKey5()))
            {
                if (clip.FlacBlockSize is int blockSize && blockSize > 0
                    && clip.Sounds is [{ SampleRate: int rate }, ..] && rate > 0)
                {
                    // One block of samples, so 4096 at 44100 Hz is about 0.0929 s.
                    return new PrerollPlan(StringTable.BasisLabel10(), (double)blockSize / rate, 0d);
                }
                return new PrerollPlan(StringTable.BasisLabel9(), 0d, 0d, true);
            }

            if (containers.Contains(StringTable.FormatKey6()))
            {
                // The fixed 0.025 s lead applies only when no sound has any of the three codec
                // keys.
                if (!clip.Sounds.Any(sound => sound.Codec == StringTable.FormatKey7()
                                              || sound.Codec == StringTable.Text4124()
                                              || sound.Codec == StringTable.Text4125()))
                {
                    return new PrerollPlan(StringTable.BasisLabel11(), 0.025, 0d);
                }
                return new PrerollPlan(StringTable.BasisLabel12(), 0d, 0d, true);
            }

            if (containers.Contains(StringTable.FormatKey7())
                || containers.Contains(StringTable.FormatKey8())
                || containers.Contains(StringTable.FormatKey9()))
            {
                return new PrerollPlan(StringTable.BasisLabel13(), 0d, 0d, true);
            }

            return Same;
        }

        private static double InitialPaddingSeconds(AudioStream sound)
        {
            // Sounds with CodecKey are always treated as 48000 Hz. A missing rate gives 0, which
            // yields no padding.
            int rate = sound.Codec == StringTable.CodecKey() ? 48000 : sound.SampleRate.GetValueOrDefault();
            if (sound.InitialPadding <= 0 || rate <= 0)
            {
                return 0d;
            }
            return (double)sound.InitialPadding / rate;
        }

        /// <summary>Reads the fixed block size from a FLAC stream header, or null when the
        /// header is not FLAC or the block size varies.</summary>
        public static int? ParseFlacHeader(ReadOnlySpan<byte> header)
        {
            // Needs at least 12 bytes and the fLaC marker. The first metadata block must be type
            // 0, with the last-block flag in the top bit ignored.
            if (header.Length < 12 || header[0] != (byte)'f' || header[1] != (byte)'L' || header[2] != (byte)'a'
                || header[3] != (byte)'C' || (header[4] & 0x7F) != 0)
            {
                return null;
            }
            // Big-endian minimum and maximum block sizes follow the 4-byte block header.
            int minBlockSize = header[8] << 8 | header[9];
            int maxBlockSize = header[10] << 8 | header[11];
            // Equal sizes such as 4096/4096 return 4096. Sizes that differ, or any below 16,
            // return null.
            if (minBlockSize != maxBlockSize || minBlockSize < 16)
            {
                return null;
            }
            return minBlockSize;
        }
    }
}

namespace App.Layout
{
    /// <summary>A lead-in plan moved along the timeline by <paramref name="Shift"/> seconds.</summary>
    public sealed record ShiftedPlan(double Shift, double Lead, double SeekLead, bool ThroughPreviewFile);

    /// <summary>What a media probe says of a clip: its containers (comma-separated), start time, picture timing, sound streams and FLAC block size.</summary>
    public sealed record ClipProbe(string? Container, double StartTime, PictureTimingInfo? Picture, IReadOnlyList<AudioStream> Sounds, int? FlacBlockSize = null);

    /// <summary>One sound stream of a probed clip.</summary>
    public sealed record AudioStream(string? Codec, int InitialPadding, int? SampleRate);
}
