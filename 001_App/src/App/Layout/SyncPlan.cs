namespace App.Layout;

/// <summary>映像と音声の長さ合わせの計画。</summary>
/// <param name="OutputSeconds">出力の秒数。</param>
/// <param name="PictureSeconds">映像の秒数。</param>
/// <param name="SoundSeconds">音声の秒数。</param>
/// <param name="SoundIsLonger">音声が映像より長い。</param>
/// <param name="SoundIsShorter">音声が映像より短い。</param>
/// <param name="HoldsLastFrame">最終フレームを止めて音声の終わりまで伸ばす。</param>
/// <param name="LoopsSound">音声を繰り返す。</param>
/// <param name="CutsToSound">出力を音声の終わりで切る。</param>
/// <param name="CutsSound">音声を出力の長さで切る。</param>
public sealed record SyncPlan(
    double OutputSeconds,
    double PictureSeconds,
    double SoundSeconds,
    bool SoundIsLonger,
    bool SoundIsShorter,
    bool HoldsLastFrame,
    bool LoopsSound,
    bool CutsToSound,
    bool CutsSound);
