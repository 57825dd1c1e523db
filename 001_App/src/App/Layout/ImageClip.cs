using System;
using System.Collections.Generic;
using App.Styling;

namespace App.Layout;

/// <summary>
/// An image shown over the clip between <see cref="Start"/> and <see cref="End"/>, placed in a box
/// with an optional motion, blur and keyframed movement.
/// </summary>
public sealed record ImageClip(string ImagePath, int BoxX, int BoxY, double Start, double End, int Motion, bool Blurred)
{
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate without a check.
    /// </summary>
    public IReadOnlyList<Keyframe> Keys { get; init; } = Array.Empty<Keyframe>();

    /// <summary>
    /// A scale of 1 leaves the box at its given size.
    /// </summary>
    public double BoxScale { get; init; } = 1d;

    public double CenterX { get; init; }

    public double CenterY { get; init; }

    public int BoxWidth { get; init; }

    public int BoxHeight { get; init; }
}
