using System;
using System.Collections.Generic;

namespace Capture;

/// <summary>
/// Everything the current platform can capture, plus the permission state.
/// </summary>
public sealed record CaptureCapabilities(
    IReadOnlyList<DisplayInfo> Displays,
    IReadOnlyList<WindowInfo> Windows,
    IReadOnlyList<AppInfo> Apps,
    IReadOnlyList<AudioDevice> Microphones,
    IReadOnlyList<AudioDevice> Outputs,
    IReadOnlyList<AudioDevice> Cameras,
    MediaPermissions Permissions,
    bool SystemSoundAvailable,
    bool AppSoundAvailable,
    string? Problem = null)
{
    /// <summary>Capabilities with nothing available, optionally carrying the reason.</summary>
    public static CaptureCapabilities Empty(string? problem = null) =>
        new(
            Array.Empty<DisplayInfo>(),
            Array.Empty<WindowInfo>(),
            Array.Empty<AppInfo>(),
            Array.Empty<AudioDevice>(),
            Array.Empty<AudioDevice>(),
            Array.Empty<AudioDevice>(),
            MediaPermissions.All,
            false,
            false,
            problem);
}
