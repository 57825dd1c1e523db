namespace EvteFen.Core.Editing;

/// <summary>
/// The default value of this enum is its first member, Cut, so an unset field means cut.
/// </summary>
public enum LongerSoundPolicy
{
    /// <summary>Sound stops at video end.</summary>
    Cut,
    /// <summary>Last frame is frozen to match sound length.</summary>
    HoldLastFrame
}

/// <summary>
/// The default value of this enum is Silence, its first member.
/// </summary>
public enum ShorterSoundPolicy
{
    /// <summary>Sound plays once; rest is silence.</summary>
    Silence,
    /// <summary>Sound loops to match video length.</summary>
    Loop,
    /// <summary>Sound plays once and the output ends with it.</summary>
    EndWithSound
}

/// <summary>
/// The default value of this enum is TopLeft.
/// </summary>
public enum WatermarkPlacement
{
    TopLeft, TopRight, BottomLeft, BottomRight, Center, Custom
}
