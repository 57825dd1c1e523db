using System;

namespace App.Styling;

/// <summary>キーフレーム（時刻・移動量・拡大率・不透明度）。</summary>
public sealed record Keyframe(double Seconds, double Dx = 0d, double Dy = 0d, double Scale = 1d, double Opacity = 1d)
{
    /// <summary>各値を許容範囲に収めて丸めた複製。</summary>
    public Keyframe Clamped() => new(
        Math.Round(Math.Max(0d, Seconds), 4),
        Math.Round(Math.Clamp(Dx, -1.5, 1.5), 5),
        Math.Round(Math.Clamp(Dy, -1.5, 1.5), 5),
        Math.Round(Math.Clamp(Scale, 0.05, 4d), 4),
        Math.Round(Math.Clamp(Opacity, 0d, 1d), 4));
}
