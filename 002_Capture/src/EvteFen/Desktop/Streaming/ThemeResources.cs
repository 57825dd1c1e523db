/*
 * Looks up a brush resource for the control's current theme variant, returning null when the key
 * is missing or the resource is not a brush.
 */
using Avalonia.Controls;

namespace EvteFen.Desktop.Streaming;

internal static class ThemeResources
{
    public static Avalonia.Media.IBrush? FindBrush(this Control control, string key)
    {
        return control.TryFindResource(key, control.ActualThemeVariant, out var resource)
            ? resource as Avalonia.Media.IBrush
            : null;
    }
}
