namespace App.Layout;

/// <summary>合成渲染命令。</summary>
/// <param name="Clips">希望发声的全部片段</param>
/// <param name="VolumePercent">渲染音量百分比，120 表示 1.2 倍</param>
/// <param name="ReduceNoise">是否开启降噪</param>
/// <param name="DucksOthers">真正发声的片段是否压低其他输出</param>
public sealed record ClipMix(IReadOnlyList<MediaClip> Clips, double VolumePercent = 100, bool ReduceNoise = false, bool DucksOthers = false);

/// <summary>播放试听命令。</summary>
/// <param name="Path">音频文件路径</param>
/// <param name="SeekSeconds">试听起点（秒）</param>
/// <param name="Loop">是否循环试听</param>
/// <param name="RawChannels">源声道数；&gt;0 时按原始声道低延迟输入</param>
public sealed record InputSource(string Path, double SeekSeconds, bool Loop, int RawChannels = 0)
{
    /// <summary>构造播放参数。</summary>
    public IEnumerable<string> GetArguments()
    {
        // When RawChannels is above zero the list ends here, so SeekSeconds and Loop are ignored.
        if (RawChannels > 0)
        {
            yield return "-fflags"; yield return "nobuffer";
            yield return "-flags"; yield return "low_delay";
            yield return "-channels"; yield return RawChannels.ToString(System.Globalization.CultureInfo.InvariantCulture);
            yield break;
        }
        // Looping wins over seeking, so a looped preview never gets -ss. A seek of zero or less
        // adds nothing.
        if (Loop)
        {
            yield return "-stream_loop"; yield return "-1";
        }
        else if (SeekSeconds > 0)
        {
            // Invariant culture keeps 1.5 seconds as "1.5", never "1,5".
            yield return "-ss"; yield return SeekSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
