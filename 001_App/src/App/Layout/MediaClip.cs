namespace App.Layout;

/// <summary>一个从 0 秒起算的音频片段及其渲染属性</summary>
/// <param name="Path">音频文件路径</param>
/// <param name="Stream">源音频流编号</param>
/// <param name="At">在生成音频（输出）时间轴上的绝对放置时间（秒，>= 0）</param>
/// <param name="In">源文件起始时间（秒）</param>
/// <param name="Out">源文件结束时间（秒）</param>
/// <param name="FadeIn">入点淡入（秒，0 表示无淡入）</param>
/// <param name="FadeOut">出点淡出（秒，0 表示无淡出）</param>
/// <param name="PlaysOverCuts">允许与其它片段重叠（覆盖）。</param>
/// <param name="Repeat">是否循环播放</param>
/// <param name="HoldLastFrame">短于时间轴时是否补尾</param>
/// <param name="FileSeconds">源文件总时长（秒；未知时为 null）</param>
/// <param name="Channels">源音频声道数（0 表示未知）</param>
/// <param name="LoopPhase">循环编排的相位：该次循环本应起播的源时间（0 表示正常循环）。</param>
/// <param name="Until">片段实际输出时间轴的截止时刻（秒；null 视为时间轴末尾）。</param>
/// <param name="Seek">音频时序信息（可为 null）。</param>
public sealed record MediaClip(
    string Path,
    int Stream,
    double At,
    double In,
    double Out,
    double FadeIn = 0,
    double FadeOut = 0,
    bool PlaysOverCuts = false,
    bool Repeat = false,
    bool HoldLastFrame = false,
    double? FileSeconds = null,
    int Channels = 0,
    double LoopPhase = 0,
    double? Until = null,
    AudioTiming Seek = null)
{
    /// <summary>实际输出时长</summary>
    public double Length => Math.Max(0, Out - In);

    /// <summary>是否就地播放（实际起播 At 与源起点 <see cref="In"/> 一致）。</summary>
    public bool IsInPlace => Math.Abs(At - In) < 0.0005;
}
