using Capture;
using Licensing.g;

namespace Capture2;

// Ten moduł znajduje backend przechwytywania ekranu pasujący do bieżącego
// systemu. Windows i macOS są traktowane w pierwszej kolejności, ponieważ ich
// priorytet trybu sesji nie ma znaczenia.
internal static class CaptureFactory
{
    public static ICaptureBackend Create(
        Func<WaylandSource> wayland,
        JsonConnection? macHelper = null)
    {
        if (OperatingSystem.IsWindows())
            return new WindowsCapture();
        if (OperatingSystem.IsMacOS())
            return new MacCapture(macHelper);
        if (OperatingSystem.IsLinux())
        {
            // On Linux a graphics card source, when present, wins over Wayland and X11, and its
            // size becomes the capture size.
            var source = DrmCards.CardSource;
            if (source is not null)
                return new LinuxDrmCapture(source.Width, source.Height);
        }

        // Reached on Linux without a card source; the session type then picks Wayland or X11.
        return EvteFen.Desktop.Native.LinuxSession.IsWayland
            ? new WaylandCapture(wayland)
            : new X11Capture();
    }
}
