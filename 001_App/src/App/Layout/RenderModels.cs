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

/// <summary>A prepared sound stem of a render: its file, channel count, and how it is mixed.</summary>
/// <param name="KeepsChannels">Whether the stem keeps its own channel layout when it plays alone.</param>
/// <param name="LimitsTrack">Whether the engine's limiter runs over the stem.</param>
/// <param name="DucksOthers">Whether the stem lowers the other sounds while it plays.</param>
public sealed record Stem(string Path, int Channels, bool KeepsChannels, bool LimitsTrack, bool DucksOthers);

/// <summary>
/// The ffmpeg inputs and filter graph of a preview mix; <paramref name="MapLabel"/> names the output to map
/// directly, or is null when the graph's own output is used. <see cref="MainReadLate"/> is how far into the
/// main file the mix starts reading.
/// </summary>
public sealed record PreviewGraph(
    IReadOnlyList<InputSource> Inputs,
    IReadOnlyList<string> Graph,
    string? MapLabel,
    IReadOnlyList<string> Filters,
    double Seconds,
    double Tail,
    bool HasSound)
{
    public double MainReadLate { get; init; }
}

/// <summary>The ffmpeg inputs and filter graph of one lane's sound, or of the main input read directly.</summary>
public sealed record LaneGraph(
    IReadOnlyList<InputSource> Inputs,
    IReadOnlyList<string> Graph,
    string OutputLabel,
    IReadOnlyList<string> Filters,
    int Channels,
    bool Ducks,
    bool ReadsMainDirectly,
    bool Amplified,
    double Seconds);
