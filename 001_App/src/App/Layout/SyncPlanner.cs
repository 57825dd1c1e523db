/*
 * Decides how picture and sound tracks of different lengths are matched, then turns that decision
 * into filter labels and display text. CreatePlan produces a SyncPlan, and the other methods read
 * its flags. BuildFilterLabels and BuildSilenceLabels use OutputSeconds and CutsSound, and
 * HoldNote uses HoldsLastFrame. DescribeTiming picks a message from the same flag combinations
 * that CreatePlan sets.
 */
using System.Globalization;
using App.Meetings;
using App.Strings;
using EvteFen.Core.Editing;

namespace App.Layout;

/// <summary>映像と音声の長さ合わせを決める。</summary>
public static class SyncPlanner
{
    /// <summary>長さが同じとみなす許容差（秒）。</summary>
    public const double SoundToleranceSeconds = 0.5;

    public const string AudioFormatFilter = "aformat=sample_fmts=flt:sample_rates=48000:channel_layouts=stereo";

    /// <summary>
    /// Merges two inputs and adds the first and third channels into left and the second and fourth
    /// into right. It then pads by 239 samples and moves timestamps back by the same 239 samples,
    /// so both numbers must change together.
    /// </summary>
    public const string MixFilterChain = "amerge=inputs=2,pan=stereo|c0=c0+c2|c1=c1+c3,aformat=sample_fmts=flt:sample_rates=48000:channel_layouts=stereo,apad=pad_len=239,alimiter=limit=1:level=0:attack=5:release=50,asetpts=PTS-239/SR/TB,atrim=start=0";

    /// <summary>映像と音声の秒数と方針から計画を作る。音声の秒数が無効なら映像と同じとみなす。</summary>
    public static SyncPlan CreatePlan(double pictureSeconds, double? soundSeconds, LongerSoundPolicy longerPolicy, ShorterSoundPolicy shorterPolicy)
    {
        // Non-finite or negative picture lengths become 0.
        double picture = Math.Max(0d, double.IsFinite(pictureSeconds) ? pictureSeconds : 0d);
        // A missing, non-finite or non-positive sound length falls back to the picture length,
        // which makes the plan a plain match.
        double sound = soundSeconds is double value && double.IsFinite(value) && value > 0d ? value : picture;
        // A difference within 0.5 s counts as equal, so picture 60 with sound 60.4 or 59.6 sets
        // neither flag.
        bool soundIsLonger = sound > picture + SoundToleranceSeconds;
        bool soundIsShorter = sound < picture - SoundToleranceSeconds;

        if (soundIsLonger)
        {
            // With picture 60 and sound 75, holding the last frame gives output 75. Otherwise the
            // output stays 60 and CutsSound trims the sound.
            return longerPolicy == LongerSoundPolicy.HoldLastFrame
                ? new SyncPlan(sound, picture, sound, true, false, true, false, false, false)
                : new SyncPlan(picture, picture, sound, true, false, false, false, false, true);
        }

        if (soundIsShorter)
        {
            // With picture 60 and sound 40, Loop keeps 60 and trims the looped sound, and
            // EndWithSound shortens the output to 40. Any other policy keeps 60 with no other
            // flags.
            return shorterPolicy switch
            {
                ShorterSoundPolicy.Loop => new SyncPlan(picture, picture, sound, false, true, false, true, false, true),
                ShorterSoundPolicy.EndWithSound => new SyncPlan(sound, picture, sound, false, true, false, false, true, false),
                _ => new SyncPlan(picture, picture, sound, false, true, false, false, false, false),
            };
        }

        return new SyncPlan(picture, picture, sound, false, false, false, false, false, false);
    }

    /// <summary>計画に沿った音声側のラベル列を返す。</summary>
    public static IReadOnlyList<string> BuildFilterLabels(SyncPlan plan, double speedFactor, double soundLimitSeconds, bool includeLeadLabel)
    {
        var labels = new List<string>();
        if (includeLeadLabel)
        {
            labels.Add(StringTable.Tr());
        }

        // Negative factors are ignored and factors near 1 are skipped, so 1.004 adds nothing while
        // 1.01 adds a label.
        if (speedFactor >= 0d && Math.Abs(speedFactor - 1d) > 0.005)
        {
            labels.Add(string.Format(CultureInfo.InvariantCulture, StringTable.zq(), speedFactor));
        }

        double output = plan.OutputSeconds;
        // The cut label receives the excess first and then the limit, so output 60 with limit 40
        // formats 20 and 40.
        if (plan.CutsSound && soundLimitSeconds > 0d && output > soundLimitSeconds)
        {
            labels.Add(string.Format(CultureInfo.InvariantCulture, StringTable.zm(), output - soundLimitSeconds, soundLimitSeconds));
        }

        // Silence labels always come after any lead, speed or cut label.
        labels.AddRange(BuildSilenceLabels(output));
        return labels;
    }

    /// <summary>出力秒数に合わせた無音のラベル列を返す（0 以下なら空）。</summary>
    public static IReadOnlyList<string> BuildSilenceLabels(double outputSeconds)
    {
        // The negated test also returns empty for NaN.
        if (!(outputSeconds > 0d))
        {
            return [];
        }

        return [StringTable.zL(), string.Format(CultureInfo.InvariantCulture, StringTable.zv(), outputSeconds)];
    }

    /// <summary>最終フレームを止める秒数の注記を返す（止めないなら null）。</summary>
    public static string? HoldNote(SyncPlan plan)
    {
        double holdSeconds = plan.OutputSeconds - plan.PictureSeconds;
        // Differences up to 1 ms yield no note. A 75 s output over a 60 s picture gives 15.
        if (!plan.HoldsLastFrame || !(holdSeconds > 0.001))
        {
            return null;
        }

        return string.Format(CultureInfo.InvariantCulture, StringTable.zW(), holdSeconds);
    }

    /// <summary>計画の長さ合わせを説明する文言を返す。</summary>
    public static string DescribeTiming(SyncPlan plan, bool useAlternateText, string name)
    {
        string sound = FormatDuration(plan.SoundSeconds);
        string picture = FormatDuration(plan.PictureSeconds);
        string output = FormatDuration(plan.OutputSeconds);

        // Branches follow CreatePlan's flag combinations. The longer-sound case without a hold is
        // the one that cuts the sound, and the output length is passed only in the cases where it
        // can differ from the picture.
        if (plan.SoundIsLonger)
        {
            if (!plan.HoldsLastFrame)
            {
                return useAlternateText
                    ? Translator.Format(StringTable.zX(), new object[] { name, sound, picture })
                    : Translator.Format(StringTable.zw(), new object[] { name, sound, picture });
            }

            return useAlternateText
                ? Translator.Format(StringTable.zY(), new object[] { name, sound, picture, output })
                : Translator.Format(StringTable.zx(), new object[] { name, sound, picture, output });
        }

        if (plan.SoundIsShorter)
        {
            // Looping is tested before CutsToSound, though CreatePlan never sets both.
            if (plan.LoopsSound)
            {
                return useAlternateText
                    ? Translator.Format(StringTable.aAB(), new object[] { name, sound, picture })
                    : Translator.Format(StringTable.aAa(), new object[] { name, sound, picture });
            }

            if (plan.CutsToSound)
            {
                return useAlternateText
                    ? Translator.Format(StringTable.aAA(), new object[] { name, sound, picture, output })
                    : Translator.Format(StringTable.zz(), new object[] { name, sound, picture, output });
            }

            return useAlternateText
                ? Translator.Format(StringTable.zZ(), new object[] { name, sound, picture })
                : Translator.Format(StringTable.zy(), new object[] { name, sound, picture });
        }

        return useAlternateText
            ? Translator.Format(StringTable.aAC(), new object[] { name, sound })
            : Translator.Format(StringTable.aAb(), new object[] { name, sound });
    }

    private static string FormatDuration(double seconds)
    {
        TimeSpan span = TimeSpan.FromSeconds(Math.Max(0d, seconds));
        // Hours appear only from one hour up and come from TotalHours. For example, 3725 s gives
        // parts 1, 2 and 5, while 125 s gives 2 and 5.
        if (!(span.TotalHours >= 1d))
        {
            return span.Minutes.ToString(CultureInfo.InvariantCulture)
                + StringTable.Hb()
                + span.Seconds.ToString(StringTable.HB(), CultureInfo.InvariantCulture);
        }

        return ((int)span.TotalHours).ToString(CultureInfo.InvariantCulture)
            + StringTable.Hb()
            + span.Minutes.ToString(StringTable.HB(), CultureInfo.InvariantCulture)
            + StringTable.Hb()
            + span.Seconds.ToString(StringTable.HB(), CultureInfo.InvariantCulture);
    }
}
