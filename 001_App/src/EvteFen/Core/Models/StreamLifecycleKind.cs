namespace EvteFen.Core.Models;

/// <summary>
/// Normalized source lifecycle.
/// </summary>
public enum StreamLifecycleKind
{
    /// <summary>Lifecycle could not be classified.</summary>
    Unknown = 0,

    /// <summary>Finished recording.</summary>
    Vod = 1,

    /// <summary>Growable event playlist.</summary>
    Event = 2,

    /// <summary>Live playlist.</summary>
    Live = 3
}
