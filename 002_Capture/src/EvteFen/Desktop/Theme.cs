using Avalonia.Controls;
using Avalonia.Styling;
using EvteFen.Desktop.Services;

namespace EvteFen.Desktop;

/// <summary>Applies the theme that the settings hold (dark or light) to a window.</summary>
public static class EvteFenThemeWindow
{
    public static void ApplyToRoot(Window window) =>
        window.RequestedThemeVariant = new SettingsService().Load().DarkTheme ? ThemeVariant.Dark : ThemeVariant.Light;

    public static void ApplyStoredTheme(this Window window) => ApplyToRoot(window);
}
