// Stand-in for the WebView.Avalonia package, which the package registry here does not serve. It holds only
// the one member the program calls; it registers no web view, and nothing in this source shows one.
namespace AvaloniaWebView;

public static class AvaloniaWebViewBuilder
{
    /// <summary>Registers the web view services; the configuration callback may be null.</summary>
    public static void Initialize(Action<object>? configure)
    {
    }
}
