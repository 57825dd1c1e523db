/*
 * Plain data records describing windows, apps, audio devices and media permissions for capture.
 */
using App.Resources;
using System;
using System.Linq;

namespace Capture;

public sealed record WindowInfo(string Id, string Title, string App, string AppId, int ProcessId, double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Shows Title alone when App is blank or already appears in Title, ignoring case, so "Editor -
    /// Notes" with App "editor" stays as is; otherwise a separator and App are appended.
    /// </summary>
    public string Label => string.IsNullOrWhiteSpace(App) || Title.Contains(App, StringComparison.OrdinalIgnoreCase)
        ? Title
        : Title + FormatStrings.H() + App;
}

public sealed record AppInfo(string Name, string Id, int ProcessId);

public sealed record AudioDevice(string Id, string Name, bool IsDefault);

public sealed record MediaPermissions(bool Screen, string Microphone, string Camera)
{
    public static MediaPermissions All { get; } = new(true, FormatStrings.bWQ(), FormatStrings.bWQ());
}
